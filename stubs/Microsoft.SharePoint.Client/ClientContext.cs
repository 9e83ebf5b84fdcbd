// Stand-in for the SharePoint client library (Microsoft.SharePoint.Client), which no registry here
// serves. It holds only the members that src/Pelteno calls. It talks a plain line format of its own
// to the stand-in site in stubs/SharePointServer, not the real library's wire format.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Net;
using System.Security;
using System.Text;

namespace Microsoft.SharePoint.Client
{
    public enum ClientAuthenticationMode
    {
        Default = 0,
        FormsAuthentication = 1,
        Anonymous = 2
    }

    public enum CheckOutType
    {
        Online = 0,
        Offline = 1,
        None = 2
    }

    public enum CheckinType
    {
        MinorCheckIn = 0,
        MajorCheckIn = 1,
        OverwriteCheckIn = 2
    }

    /// <summary>
    /// A failure that the site reported, with the site's message
    /// </summary>
    public class ServerException : Exception
    {
        public ServerException(string message)
            : base(message)
        {
        }
    }

    /// <summary>
    /// Forms sign-in: the user and password go with each request as HTTP Basic credentials
    /// </summary>
    public class FormsAuthenticationLoginInfo
    {
        public FormsAuthenticationLoginInfo(string loginName, string password)
        {
            LoginName = loginName;
            Password = password;
        }

        public string LoginName { get; set; }

        public string Password { get; set; }
    }

    /// <summary>
    /// Claims sign-in: signs in once at the site's /_vti_bin/idcrl.svc/ and sends the SPOIDCRL
    /// cookie that the site hands back with each request
    /// </summary>
    public class SharePointOnlineCredentials : ICredentials
    {
        private readonly NetworkCredential m_credential;
        private string m_strCookie;

        public SharePointOnlineCredentials(string username, SecureString password)
        {
            m_credential = new NetworkCredential(username, password);
        }

        public NetworkCredential GetCredential(Uri uri, string authType)
        {
            return m_credential;
        }

        /// <summary>
        /// Signs in at the site on the first call
        /// </summary>
        /// <param name="url">Site address</param>
        /// <returns>"SPOIDCRL=&lt;token&gt;"</returns>
        /// <exception cref="WebException">When the site refuses the user or password</exception>
        public string GetAuthenticationCookie(Uri url)
        {
            if (m_strCookie == null)
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url.AbsoluteUri.TrimEnd('/') + "/_vti_bin/idcrl.svc/");
                request.Method = "POST";
                request.ContentLength = 0;
                ClientContext.SetBasicAuthorization(request, m_credential.UserName, m_credential.Password);
                using (WebResponse response = request.GetResponse())
                {
                    m_strCookie = response.Headers["Set-Cookie"].Split(';')[0];
                }
            }
            return m_strCookie;
        }
    }

    /// <summary>
    /// The connection to one site. Load, LoadQuery and the changing members of the client objects
    /// only queue; ExecuteQuery sends the queue in order in one request.
    /// </summary>
    public class ClientContext : IDisposable
    {
        private const string VERSION_HEADER = "SharePointVersion";

        private readonly string m_strUrl;
        private List<KeyValuePair<string, ClientObject>> m_queue = new List<KeyValuePair<string, ClientObject>>();

        public ClientContext(string webFullUrl)
        {
            m_strUrl = webFullUrl.TrimEnd('/', '\\');
            Web = new Web(this);
        }

        public Web Web { get; private set; }

        public ICredentials Credentials { get; set; }

        public ClientAuthenticationMode AuthenticationMode { get; set; }

        public FormsAuthenticationLoginInfo FormsAuthenticationLoginInfo { get; set; }

        /// <summary>
        /// The site's version, as the last ExecuteQuery got it
        /// </summary>
        public Version ServerVersion { get; private set; }

        public void Load(ClientObject clientObject)
        {
            AddQuery(clientObject, clientObject.LoadCommand);
        }

        /// <summary>
        /// Queues the load of the libraries that the query starts from; the query yields the
        /// matching ones once ExecuteQuery has run
        /// </summary>
        public IEnumerable<T> LoadQuery<T>(IQueryable<T> clientObjects)
        {
            Expression source = clientObjects.Expression;
            while (source is MethodCallExpression)
            {
                source = ((MethodCallExpression)source).Arguments[0];
            }
            Load(((ListCollection)((ConstantExpression)source).Value).m_loader);
            return clientObjects;
        }

        /// <summary>
        /// Sends the queue, even an empty one, and empties it whether it succeeds or fails
        /// </summary>
        /// <exception cref="ServerException">The site refused a queued request</exception>
        public void ExecuteQuery()
        {
            List<KeyValuePair<string, ClientObject>> queue = m_queue;
            m_queue = new List<KeyValuePair<string, ClientObject>>();

            HttpWebRequest request = CreateRequest(m_strUrl + "/_vti_bin/client.svc/ProcessQuery", "POST");
            byte[] arBody = Encoding.UTF8.GetBytes(string.Join("\n", queue.Select(p => p.Key)));
            request.ContentLength = arBody.Length;
            using (Stream requestStream = request.GetRequestStream())
            {
                requestStream.Write(arBody, 0, arBody.Length);
            }

            string[] arAnswers;
            try
            {
                using (WebResponse response = request.GetResponse())
                {
                    ServerVersion = new Version(response.Headers[VERSION_HEADER]);
                    arAnswers = ReadText(response).Split('\n');
                }
            }
            catch (WebException e)
            {
                HttpWebResponse response = e.Response as HttpWebResponse;
                if (response == null)
                {
                    throw;
                }
                using (response)
                {
                    if (response.StatusCode == HttpStatusCode.InternalServerError)
                    {
                        throw new ServerException(ReadText(response));
                    }
                }
                throw;
            }

            for (int i = 0; i < queue.Count; i++)
            {
                if (queue[i].Value != null)
                {
                    queue[i].Value.Fill(arAnswers[i].Split('\t').Select(Uri.UnescapeDataString).ToArray());
                }
            }
        }

        public void Dispose()
        {
            m_queue.Clear();
        }

        /// <summary>
        /// Queues one request; its answer fills target, when there is one
        /// </summary>
        internal void AddQuery(ClientObject target, params string[] arFields)
        {
            m_queue.Add(new KeyValuePair<string, ClientObject>(string.Join("\t", arFields.Select(Uri.EscapeDataString)), target));
        }

        /// <summary>
        /// A request to the site that carries this context's credentials
        /// </summary>
        internal HttpWebRequest CreateRequest(string strUrl, string strMethod)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(strUrl);
            request.Method = strMethod;
            if (AuthenticationMode == ClientAuthenticationMode.FormsAuthentication && FormsAuthenticationLoginInfo != null)
            {
                SetBasicAuthorization(request, FormsAuthenticationLoginInfo.LoginName, FormsAuthenticationLoginInfo.Password);
            }
            else if (Credentials is SharePointOnlineCredentials)
            {
                request.Headers[HttpRequestHeader.Cookie] = ((SharePointOnlineCredentials)Credentials).GetAuthenticationCookie(new Uri(m_strUrl));
            }
            else if (Credentials != null)
            {
                NetworkCredential credential = Credentials.GetCredential(new Uri(m_strUrl), "Basic");
                string strUser = string.IsNullOrEmpty(credential.Domain) ? credential.UserName : credential.Domain + "\\" + credential.UserName;
                SetBasicAuthorization(request, strUser, credential.Password);
            }
            return request;
        }

        internal string Url
        {
            get { return m_strUrl; }
        }

        internal static void SetBasicAuthorization(HttpWebRequest request, string strUser, string strPassword)
        {
            request.Headers[HttpRequestHeader.Authorization] = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(strUser + ":" + strPassword));
        }

        private static string ReadText(WebResponse response)
        {
            using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
            {
                return reader.ReadToEnd();
            }
        }
    }
}
