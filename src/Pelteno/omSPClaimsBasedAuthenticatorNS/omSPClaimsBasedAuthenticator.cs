/*
 * Connects to a SharePoint site in two ways: plain HTTP form posts to its _vti_bin endpoints, and
 * a client-object-model ClientContext with online credentials. UrlToWebUrl and NeedsMetaData build
 * form bodies and pass them to the string SendRequest, which encodes them and forwards to the byte
 * SendRequest; that overload adds the stored user, domain and decrypted password as network
 * credentials and returns the response text, or null after logging any exception. GetReturnValue
 * then reads key=value lines out of that text. Credentials come only from the three-argument
 * constructor, so an instance made with the parameterless one sends its requests without
 * credentials.
 */
using CryptoNamespace;
using System;
using System.IO;
using System.Net;
using System.Security;
using System.Text;
using System.Web;
using System.Web.Services;
using System.Web.Services.Protocols;
using Microsoft.SharePoint.Client;
using Pelteno.SharepointInterop;

namespace omSPClaimsBasedAuthenticatorNS
{
    public class omSPClaimsBasedAuthenticator
    {
        /// <summary>
        /// GetClientContext assigns this before it authenticates, so it still holds the new context
        /// when that call fails and returns null.
        /// </summary>
        public Microsoft.SharePoint.Client.ClientContext ctx;
        /// <summary>
        /// These three fields are read only by the byte SendRequest; the password is expected in
        /// encrypted form.
        /// </summary>
        string m_strUserName = string.Empty;
        string m_strPassword = string.Empty;
        string m_strDomain = string.Empty;

        public omSPClaimsBasedAuthenticator()
        {
        }

        public omSPClaimsBasedAuthenticator(
            string sUserName,
            string sPassword,
            string sDomain
            )
        {
            m_strUserName = sUserName;
            m_strPassword = sPassword;
            m_strDomain = sDomain;
        }

        /// <summary>
        /// Returns false only when SendRequest returned null; the out values are null when the
        /// response lacks the matching key.
        /// </summary>
        public bool UrlToWebUrl(
            string strURI,
            out string strWebUrl,
            out string strFileUrl
            )
        {
            bool bRetValue = true;
            strWebUrl = string.Empty;
            strFileUrl = string.Empty;

            Uri myUri = new Uri(strURI);


            string strPostVars = string.Format("method=url+to+web+url&url={0}&flags=0", myUri.AbsolutePath);

            string strResponse = SendRequest(myUri.GetLeftPart(UriPartial.Authority) + "/_vti_bin/shtml.dll/_vti_rpc", strPostVars, "POST");
            if (strResponse != null)
            {
                strWebUrl = GetReturnValue(ref strResponse, "webUrl");
                strFileUrl = GetReturnValue(ref strResponse, "fileUrl");
            }
            else
            {
                bRetValue = false;
            }

            return bRetValue;
        }

        public string FormFileSaveString(string strURI, string strSubSite, string strDocLib, string strFilter)
        {
            Uri myUri = new Uri(strURI);
            string strUrl = myUri.GetLeftPart(UriPartial.Authority);

            if (strSubSite != string.Empty)
            {
                // The sub-site is appended as given, so it needs a leading slash to form a valid
                // path.
                strUrl += strSubSite;
            }

            strUrl += "/_vti_bin/owssvr.dll?";

            return string.Format("{0}location={1}&dialogview=FileSave&FileDialogFilterValue={2}", strUrl, strDocLib, strFilter);
        }

        public string SaveFormURL(string strURI, string strSubSite, string strDocLib, string strFilename)
        {
            Uri myUri = new Uri(strURI);
            string strUrl = myUri.GetLeftPart(UriPartial.Authority);

            if (strSubSite != string.Empty)
            {
                strUrl += strSubSite;
            }

            strUrl += "/_vti_bin/owssvr.dll?";

            // The library and file name are joined with a slash but not URL-encoded here.
            string location = strDocLib;
            location += "/";
            location += strFilename;

            return string.Format("{0}location={1}&dialogview=SaveForm", strUrl, location);
        }

        /// <summary>
        /// Also returns false when the request fails, because SendRequest then yields null.
        /// </summary>
        public bool NeedsMetaData(string strURI, string strSubSite, string strDocLib, string strFilename)
        {
            bool bRetValue = false;
            Uri myUri = new Uri(strURI);

            string strUrl = myUri.GetLeftPart(UriPartial.Authority);

            if (strSubSite != string.Empty)
            {
                strUrl += strSubSite;
            }

            string location = strDocLib;
            location += "/";
            location += strFilename;

            // Here the location is encoded, e.g. Docs/a b.docx becomes Docs%2fa+b.docx.
            string strPostVars = string.Format("location={0}&dialogview=SaveForm", HttpUtility.UrlEncode(location));

            // The server renders the property form only for a library with custom columns, so
            // metadata is needed when a response with a body comes back.
            string strResponse = SendRequest(strUrl + "/_vti_bin/owssvr.dll", strPostVars, "POST");
            if (!string.IsNullOrEmpty(strResponse))
            {
                bRetValue = true;
            }

            return bRetValue;
        }

        /// <summary>
        /// Sends postLength bytes of postBody from offset zero. GetResponse throws on an error
        /// status, so any non-success reply also ends in a logged exception and a null return.
        /// </summary>
        private string SendRequest(string uri, byte[] postBody, long postLength, string sVerb)
        {
            string returnValue = null;

            try
            {

                System.Net.WebRequest _webReq = System.Net.WebRequest.Create(uri);
                _webReq.Method = sVerb;

                // Only requests other than HEAD carry the form content-type headers.
                if (sVerb != "HEAD")
                {
                    _webReq.ContentType = "application/x-www-form-urlencoded";
                    _webReq.Headers.Add("X-Vermeer-Content-Type", "application/x-www-form-urlencoded");
                }

                // Credentials are attached only when a password is stored.
                if (m_strPassword != string.Empty && m_strPassword != null)
                {
                    string strPassword = m_strPassword;
                    try
                    {
                        // The stored field stays as it is for later requests. If decryption throws,
                        // the error is logged and the stored value is sent unchanged as the password.
                        strPassword = Crypto.DecryptStringAES(m_strPassword, "<crypto-secret>");
                    }
                    catch (Exception ex1)
                    {
                        SystemLogger.WriteToSystemAppLog(ex1);
                    }

                    _webReq.Credentials = new NetworkCredential(m_strUserName, strPassword, m_strDomain);
                }

                // The body is written in 4096-byte chunks: 10000 bytes go out as 4096, 4096 and
                // then 1808. A zero length writes nothing.
                using (Stream outputStream = _webReq.GetRequestStream())
                {
                    int offset = 0;

                    while (postLength > 0)
                    {
                        if (postLength > 4096)
                        {
                            outputStream.Write(postBody, offset, 4096);
                            postLength -= 4096;
                            offset += 4096;
                        }
                        else
                        {
                            outputStream.Write(postBody, offset, Convert.ToInt32(postLength));
                            break;
                        }
                    }
                }

                // The body is decoded as UTF-8 whatever charset the server declares.
                using (System.Net.HttpWebResponse myResp = (System.Net.HttpWebResponse)_webReq.GetResponse())
                using (System.IO.StreamReader sr = new System.IO.StreamReader(myResp.GetResponseStream(), System.Text.Encoding.UTF8))
                {
                    returnValue = sr.ReadToEnd();
                }

            }
            catch (Exception ex2)
            {
                SystemLogger.WriteToSystemAppLog(ex2);
            }

            return returnValue;
        }

        [SoapDocumentMethod("http://schemas.microsoft.com/sharepoint/soap/GetListItems", RequestNamespace = "http://schemas.microsoft.com/sharepoint/soap/", ResponseNamespace = "http://schemas.microsoft.com/sharepoint/soap/", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public string GetListItems(string strListName, string strQuery, string strViewFields, uint uRowLimit)
        {
            return "";
        }

        private string SendRequest(string uri, string postBody, string sVerb)
        {

            // ASCII gives one byte per character, so the string length equals the byte count
            // passed on; non-ASCII characters become question marks.
            return SendRequest(uri, Encoding.ASCII.GetBytes(postBody), postBody.Length, sVerb);
        }

        /// <summary>
        /// For the response "webUrl=/sites/a\nfileUrl=Docs/x.docx" and key webUrl, the match is at
        /// 0, the value starts at 7, the newline is at 15, and "/sites/a" is returned. The first
        /// occurrence wins, even inside a longer key, and the response string is not changed.
        /// </summary>
        private string GetReturnValue(ref string response, string key)
        {
            int startIndex = response.IndexOf(key + "=");

            if (-1 == startIndex)
            {
                return null;
            }

            startIndex += key.Length + 1;

            int endIndex = response.IndexOf("\n", startIndex);
            if (-1 == endIndex)
            {
                // A value on the last line runs to the end of the response.
                endIndex = response.Length;
            }

            return response.Substring(startIndex, endIndex - startIndex);
        }

        /// <summary>
        /// Checks the given credentials by running UrlToWebUrl through a separate instance, so this
        /// instance's stored credentials stay as they are. It returns true whenever the server
        /// answered at all.
        /// </summary>
        public bool ValidateCredentials(Web omWeb, string sUserName, string sPassword, string sDomain)
        {
            omSPClaimsBasedAuthenticator myAuth = new omSPClaimsBasedAuthenticator(sUserName, sPassword, sDomain);

            string strWebUrl;
            string strFileUrl;

            return myAuth.UrlToWebUrl(omWeb.Url + "/", out strWebUrl, out strFileUrl);
        }
        /// <summary>
        /// Converts the password to a SecureString for the online credentials and fetches the
        /// authentication cookie before loading the Web. Any exception is logged and null is
        /// returned, leaving the ref arguments unchanged. srtFACookie is never assigned.
        /// </summary>
        public ClientContext GetClientContext(string sUserName, string sPassword, String sSPSiteUrl,
              ref CookieContainer sCookieContainer, ref string sFedAuthCookie, ref string srtFACookie)
        {
            string strAuthCookie;
            Uri onlineSiteUri = new Uri(sSPSiteUrl);

            try
            {
                ctx = new ClientContext(sSPSiteUrl);
                SecureString passWord = new SecureString();
                foreach (char c in sPassword.ToCharArray())
                {
                    passWord.AppendChar(c);
                }
                SharePointOnlineCredentials credentials = new SharePointOnlineCredentials(sUserName, passWord);
                ctx.Credentials = credentials;
                strAuthCookie = credentials.GetAuthenticationCookie(onlineSiteUri);
                if (ctx != null)
                {
                    ctx.Load(ctx.Web);
                    // ExecuteQuery makes the round trip that confirms the credentials work against
                    // the site.
                    ctx.ExecuteQuery();
                }
            }
            catch (Exception ex)
            {
                SystemLogger.WriteToSystemAppLog(ex);
                return null;
            }

            // A cookie string of SPOIDCRL=abc yields abc.
            sFedAuthCookie = strAuthCookie.Replace("SPOIDCRL=", string.Empty);

            // The caller's container is replaced, not added to, so any cookies it held earlier are
            // lost.
            sCookieContainer = new CookieContainer();
            sCookieContainer.SetCookies(onlineSiteUri, strAuthCookie);

            return ctx;

        }
    }
}
