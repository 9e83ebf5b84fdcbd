using System;
using Microsoft.SharePoint.Client;
using System.Linq;
using System.Runtime.InteropServices;
using System.Net;
using System.Text;
using Pelteno.Interop;
using omSPClaimsBasedAuthenticatorNS;
using System.Collections.Generic;

namespace Pelteno.SharepointInterop
{
    /// <summary>
    /// The ClassInterface setting of None means COM callers see only ISharepointAPI. Initialize
    /// must succeed before the members that call CheckClientContextIsValid.
    /// </summary>
    [ClassInterface(ClassInterfaceType.None)]
    [Guid("58598D1B-3BC8-4EC4-9A35-8AE181EE7652"),
    ProgId("Pelteno.Sharepoint.API"), ComDefaultInterface(typeof(ISharepointAPI))]
    //
    //      We use the above attributes to control how this appears to the COM caller.
    //      If the interface is changed then a new value must be provide for the Guid attribut
    public class SharepointAPI : ISharepointAPI, IDisposable
    {
        /// <summary>
        /// This is sent on every raw HTTP request through GetInitializedWebRequest, not only on
        /// PUT.
        /// </summary>
        private const string CLAIMS_AUTH_PUT_USER_AGENT = "Mozilla/5.0 (compatible; MSIE 9.0; Windows NT 6.1; WOW64; Trident/5.0)";

        private bool m_disposed = false;
        private string m_InnerExceptionMessage;
        private ClientContext m_clientContext;

        private CookieContainer m_CookieContainer;
        private string m_FedAuthCookie;
        private string m_rtFACookie;
        bool m_bUsingClaimsBasedAuthentication;
        string m_sHttpRequestResponse;

        string m_sServerUrl;
        //unilityfunctions 
        private const string SHTML_DLL_PATH = "/_vti_bin/shtml.dll/_vti_rpc";
        private const string FRONTPAGE_EXTENSIONS_CONTENT_TYPE = "X-Vermeer-Content-Type";
        private const string CONTENT_TYPE_VALUE = "application/x-www-form-urlencoded";
        /// <summary>
        /// {0} receives the already percent-encoded path, and the string is sent as the POST body.
        /// </summary>
        private const string URL_TO_WEB_URL_RPC_METHOD = "method=url+to+web+url:6.0.2.5420&url={0}&flags=0";

        /// <summary>
        /// Both markers are searched for in the response body. Each value ends at the next newline.
        /// </summary>
        private const string FILE_URL_RESPONSE_HEADER = "<p>fileUrl=";
        private const string WEB_URL_RESPONSE_HEADER = "<p>webUrl=";

        /// <summary>
        /// {0} is the site path and {1} is the document path, both from UrlToWebUrl.
        /// </summary>
        private const string WEB_FORM_EXISTANCE_COMMAND = "{0}/_vti_bin/owssvr.dll?location={1}&dialogview=FileOpen";

        public SharepointAPI()
        {
        }

        public void GetFedAuthCookie(out string strFedAuth)
        {
            // This is null unless claims sign-in has succeeded.
            strFedAuth = m_FedAuthCookie;
        }
        public void GetRTFACookie(out string strrtFA)
        {
            strrtFA = m_rtFACookie;
        }

        ~SharepointAPI()
        {
            // make sure the Dispose method is called. Pass
            // argument as false to ensure that it is not
            // called on the finalizer, which is MS recommendation 
            this.Dispose(false);
        }
        /// <summary>
        /// We need to define the Dispose method from the IDisposable interface
        /// so that the VB client can call Dispose.
        /// </summary>
        public void Dispose()
        {
            // do NOT change this method, put all clean-up within
            // the protected Dispose method
            Close();
        }
        public void Close()
        {
            this.Dispose(true);
            // After an explicit Close, the finalizer no longer runs. Only the finalizer path calls
            // Dispose(false), which skips the context.
            System.GC.SuppressFinalize(this);
        }

        [ComVisible(false)]
        protected virtual void Dispose(bool disposing)
        {
            // Check to see if Dispose has already been called.
            if (!this.m_disposed)
            {
                try
                {
                    // If disposing equals true, dispose all managed
                    // resources.
                    if (disposing)
                    {
                        // Dispose managed resources.
                        if ((m_clientContext != null))
                        {
                            // Only the context is released. Cookies and cached strings stay
                            // readable through the getters.
                            m_clientContext.Dispose();
                            m_clientContext = null;
                        }
                    }
                }
                finally
                {
                    // Note that this is not thread safe. 
                    // Another thread could start disposing the object
                    // after the managed resources are disposed,
                    // but before the disposed flag is set to true.
                    // If thread safety is necessary, it must be
                    // implemented by the client.
                }
            }
            // This is set on every call, so repeated Dispose or Close calls do nothing further.
            m_disposed = true;
        }

        /// <summary>
        /// Hydrate the Sharepoint ClientContext Object
        /// </summary>
        /// <param name="spURL">URL to Sharepoint Site</param>
        /// <param name="userName">userName to Authenticate</param>
        /// <param name="password">password to Authenticate</param>
        /// <param name="authType">Type of authentication. This method assumes this defaults to SPAuthenticationType.Default</param>
        public void Initialize(string spURL, string userName, string password, SPAuthenticationType authType)
        {
            //should be first Thing 
            InitSharePointUrl(spURL);
            try
            {
                if (m_disposed)
                {
                    throw new ObjectDisposedException(this.ToString());
                }
                InitializeContextWithAuthentication(m_sServerUrl, userName, password, authType);

            }
            catch (Exception e)
            {
                // GetBaseException gives the innermost message. The bare throw keeps the original
                // stack for the caller.
                m_InnerExceptionMessage = e.GetBaseException().Message;
                throw;
            }
        }
        /// <summary>
        /// Checks input Url for a trailing foward slash if not added
        /// </summary>
        /// <param name="spURL">Url to verify</param>
        private void InitSharePointUrl(string spURL)
        {
            m_sServerUrl = spURL;
            if (!m_sServerUrl.EndsWith("\\") && !m_sServerUrl.EndsWith("/"))
            {
                m_sServerUrl = m_sServerUrl + "/";
            }
        }

        /// <summary>
        /// Creates a new Sharepoint Authentication Context Object with a specified authentication type
        /// </summary>
        /// <param name="spURL">Sharepoint URL</param>
        /// <param name="userName">Valid User Name</param>
        /// <param name="password">Password</param>
        /// <param name="authType">Type of Authorization to Create</param>
        private void InitializeContextWithAuthentication(string spURL,
            string userName, string password, SPAuthenticationType authType)
        {
            // Any other authType value leaves m_clientContext unchanged. Later calls then fail in
            // CheckClientContextIsValid if no context was created.
            switch (authType)
            {
                case SPAuthenticationType.Default:
                case SPAuthenticationType.Anonymous:
                case SPAuthenticationType.Forms:
                    //don't really need to differntiate between anonamous and forms based on our current interface, but need better guards
                    InitializeContextWithStandardAuthTypes(spURL, userName, password, authType);
                    break;
                case SPAuthenticationType.ClaimsBased:
                    InitializeContextWithClaimsBasedAuthentication(spURL, userName, password);
                    break;
            }
        }


        /// <summary>
        /// Instatiates ClientContext with Default, Anonamous or Forms Authentication
        /// </summary>
        /// <param name="spURL">Sharepoint URL</param>
        /// <param name="userName">Valid User Name</param>
        /// <param name="password">Password</param>
        /// <param name="authType">Type of Authorization to Create</param>
        private void InitializeContextWithStandardAuthTypes(string spURL,
            string userName, string password, SPAuthenticationType authType)
        {
            // An existing context is kept. A second Initialize changes m_sServerUrl but not the
            // URL of the context already held.
            InitializeContext(spURL);
            m_clientContext.AuthenticationMode = (ClientAuthenticationMode)authType;
            if (authType == SPAuthenticationType.Default)
            {
                //we aren't really filtering down for anonymous but keep for forward development
                String strUserName = "";
                String strDomain = "";
                // When both values are empty, no credentials are set. A non-empty name without a
                // separator makes SeparateUserAndDomain throw ArgumentException.
                if (userName != "" && password != "")
                {
                    SeparateUserAndDomain(userName, ref strUserName, ref strDomain);
                    NetworkCredential credentials = new NetworkCredential(strUserName, password, strDomain);
                    m_clientContext.Credentials = credentials;
                }
                //else use default credentials which generally work with Kerberos
            }
            else if(authType == SPAuthenticationType.Forms)
            {
                FormsAuthenticationLoginInfo formsAuthenticationLoginInfo = new FormsAuthenticationLoginInfo(userName, password);
                m_clientContext.FormsAuthenticationLoginInfo = formsAuthenticationLoginInfo;
            }
        }
        
        /// <summary>
        /// Instatiates ClientContext with Claims-Based Authentication
        /// </summary>
        /// <param name="spURL">Sharepoint URL</param>
        /// <param name="userName">Valid User Name</param>
        /// <param name="password">Password</param>
        private void InitializeContextWithClaimsBasedAuthentication(string spURL,
            string userName, string password)
        {
            omSPClaimsBasedAuthenticator claimsAuth = new omSPClaimsBasedAuthenticator(userName, password, "");
            // The call fills the cookie container and both cookie strings by ref.
            // GetInitializedWebRequest later sends that container, and the Get...Cookie methods
            // return the strings.
            m_clientContext = claimsAuth.GetClientContext(userName, password, spURL,
                ref m_CookieContainer, ref m_FedAuthCookie, ref m_rtFACookie);
            if (m_clientContext == null)
            {
                throw new NullReferenceException("Claims Based Authentication fails. Is url, username and password correct?");
            }
            // The flag is never cleared. Once set, uploads and raw HTTP requests keep using cookie
            // authentication for the life of this object.
            m_bUsingClaimsBasedAuthentication = true;
        }


        /// <summary>
        /// Takes a username in the form Domain\Username or Username@Domain 
        /// and separates returning the separated values
        /// </summary>
        /// <param name="fullUsername">Full user name passed in</param>
        /// <param name="sepUserName">username minus domain</param>
        /// <param name="sepDomain">Domain of the user</param>
        private void SeparateUserAndDomain(String fullUsername, ref string sepUserName, ref string sepDomain)
        {
            bool bUserFormat = false; //control side of username
            int iSeperator = fullUsername.LastIndexOf("\\"); //gets all but domain
            if (iSeperator == -1)
            {
                iSeperator = fullUsername.LastIndexOf("/");
            }
            if (iSeperator == -1)
            {
                iSeperator = fullUsername.LastIndexOf("@");
                bUserFormat = true;
            }
            if (iSeperator == -1)
            {
                throw new ArgumentException("Username not formatted correctly");
            }
            if (!bUserFormat)
            {
                sepDomain = fullUsername.Substring(0, iSeperator);
                sepUserName = fullUsername.Substring(iSeperator + 1);
            }
            else
            {
                sepUserName = fullUsername.Substring(0, iSeperator);
                sepDomain = fullUsername.Substring(iSeperator + 1);
            }
        }

        /// <summary>
        /// Last restort - we didn/t get a client context from outside, so create an unauthenticated one
        /// We should then override the credintials
        /// </summary>
        /// <param name="spURL"></param>
        private void InitializeContext(string spURL)
        {
            //hydrate our client context if needed
            if (m_clientContext == null)
            {
                m_clientContext = new Microsoft.SharePoint.Client.ClientContext(spURL);
            }
        }

        /// <summary>
        /// Returns the version of the connected server
        /// </summary>
        /// <param name="nBuild">Integer of the of build</param>
        /// <param name="nMajor">Integer of the Major Version</param>
        /// <param name="nMinor">Integer of the Minor Version</param>
        /// <param name="nRevision">Integer of the Build Revision</param>
        public void GetSharepointServerVersion(out int nBuild, out int nMajor, out int nMinor, out int nRevision)
        {
            try
            {
                CheckClientContextIsValid();
                //Executing a query will ensure the client context has been hydrated with an actual web object
                m_clientContext.ExecuteQuery();
                nBuild = m_clientContext.ServerVersion.Build;
                nMajor = m_clientContext.ServerVersion.Major;
                nMinor = m_clientContext.ServerVersion.Minor;
                nRevision = m_clientContext.ServerVersion.Revision;
            }
            catch (Exception e)
            {
                m_InnerExceptionMessage = e.GetBaseException().Message + "- GetSharepointServerVersion Fails";
                throw;
            }
        }

        /// <summary>
        /// Gets the class level string that stores the error from the inner-most exception.     
        /// If there was no error, returns an empty string
        /// </summary>
        /// <param name="errorString">Reference to the Error String</param>
        public void GetErrorString(out string errorString)
        {
            // This stays null until a failure has been recorded. Nothing clears it, so it keeps
            // the last message even after later calls succeed.
            errorString = m_InnerExceptionMessage;
        }

        /// <summary>
        /// Puts the document into the sharepoint document with the specified metadata
        /// </summary>
        /// <param name="stream">Stream with the content of the file to be uploaded</param>
        /// <param name="dstRelativeUrl">The server relative path to the file on the Sharepoint site</param>
        /// <param name="bAllowCreateFolders">Specifies if the destination folder is to be created if it is not found</param>
        public void PutDocument(System.Runtime.InteropServices.ComTypes.IStream stream, string dstRelativeUrl, bool bAllowCreateFolders) 
        {
            try
            {
                CheckClientContextIsValid();
                // Folders are created before the upload so the target folder exists when the file
                // is written.
                if (bAllowCreateFolders)
                {
                    CreateFoldersIfNecessary(dstRelativeUrl);
                }
                // Claims contexts upload through a raw HTTP PUT that carries the stored cookies.
                // Other contexts upload through SaveBinaryDirect on the client context.
                if (m_bUsingClaimsBasedAuthentication)
                {
                    PutDocumentForClaimsBasedAuthentication(stream, dstRelativeUrl); 
                }
                else
                {
                    PutDocumentForNormalAuthentication (stream, dstRelativeUrl);
                }
            }
            catch (Exception e)
            {
                // m_sHttpRequestResponse holds the last claims PUT response. Outside claims mode
                // it is null or left over from an earlier call.
                m_InnerExceptionMessage = e.GetBaseException().Message
                    + "-Put Document Fails-"+m_sHttpRequestResponse;
                throw;
            }
        }

        private void PutDocumentForNormalAuthentication(System.Runtime.InteropServices.ComTypes.IStream stream, string dstRelativeURL)
        {
            using (ManagedStream fileStream = new ManagedStream(stream))
            {
                File.SaveBinaryDirect(m_clientContext, dstRelativeURL, fileStream, true); //this overrites the file if it exists
            }
        }

        private void PutDocumentForClaimsBasedAuthentication(System.Runtime.InteropServices.ComTypes.IStream stream, string dstRelativetUrl)
        {
            // This is cleared first so a failing PUT does not append an earlier response to the
            // error message.
            m_sHttpRequestResponse = "";
            HttpWebRequest request = CreatePutWebRequest(stream, dstRelativetUrl);
            m_sHttpRequestResponse = SendHttpRequestGetResponse(ref request); 
        }
        private HttpWebRequest CreatePutWebRequest(System.Runtime.InteropServices.ComTypes.IStream stream, string dstRelativetUrl)
        {
            // This is a process-wide static. It affects every HttpWebRequest this process creates
            // afterwards, not just this one.
            ServicePointManager.Expect100Continue = false;
            string strFullPath = m_sServerUrl + dstRelativetUrl;
            HttpWebRequest request = GetInitializedWebRequest(strFullPath, "PUT");
            request.Accept = "*/*";
            request.ContentType = "multipart/form-data; charset=utf-8";
            request.AllowAutoRedirect = false;
            request.UserAgent = CLAIMS_AUTH_PUT_USER_AGENT;
            request.Headers.Add("Accept-Language", "en-us");
            request.Headers.Add("Translate", "F");
            using (ManagedStream fileStream = new ManagedStream(stream))
            {
                // ContentLength must be set before GetRequestStream. The whole body is sent with a
                // fixed length rather than chunked.
                request.ContentLength = fileStream.Length;
                using (System.IO.Stream requestStream = request.GetRequestStream())
                {
                    fileStream.CopyTo(requestStream);
                }
            }
            return request;
        }

        /// <summary>
        /// Creates the folders on the Sharepoint server 
        /// </summary>
        /// <param name="dstRelativetUrl">Specified the relative url to the destination folder - these folder will be created if needed</param>
        public void CreateFoldersIfNecessary(string dstRelativetUrl)
        {
            CheckClientContextIsValid();
            // A leading separator is added so that arDirs[0] is always the empty segment and
            // arDirs[1] is the library. For example, "Shared Documents/A/B/file.pdf" splits to
            // ["", "Shared Documents", "A", "B", "file.pdf"].
            if (dstRelativetUrl.IndexOf('/') != 0 && dstRelativetUrl.IndexOf('\\') != 0)
            {
                dstRelativetUrl = '/' + dstRelativetUrl; //setting up for consistant shifted folder paths
            }
            string[] arDirs = dstRelativetUrl.Split(new char[2] { '\\', '/' });
            int nStartDir = 1; //simplification
            // The last segment is taken as the file name and is never created as a folder. A path
            // ending in a separator gives an empty last segment, so every named folder is
            // considered.
            int nEndDir = arDirs.Length - 1;
            // The lookup matches the list Title, so escaped segments are decoded first:
            // "Shared%20Documents" becomes "Shared Documents".
            string Library = Uri.UnescapeDataString(arDirs[nStartDir]); //make url friendly

            //Doc Lib Path is tough to get from property - I thought the below would work but no - query to get list instance
            var props = m_clientContext.Web.Lists.Where(p => p.Title == Library);
            var myLists = m_clientContext.LoadQuery(props);
            m_clientContext.ExecuteQuery();


            // FirstOrDefault yields null when no list has that title, and reading RootFolder then
            // throws NullReferenceException.
            Folder parentFolder = myLists.FirstOrDefault().RootFolder;
            m_clientContext.Load(parentFolder);
            m_clientContext.ExecuteQuery();

            bool bCreatedFolders = false;
            string strRelativeFolderPath = '/' + arDirs[nStartDir];
            // Only segments 2 to Length-2 are checked. The library itself and the file name are
            // skipped.
            for (int i = nStartDir + 1; i < nEndDir; i++)
            {
                strRelativeFolderPath = strRelativeFolderPath + '/' + arDirs[i];
                if (!DoesFolderExist(strRelativeFolderPath))
                {
                    parentFolder = parentFolder.Folders.Add(arDirs[i]); //returns a reference to the new folder
                    bCreatedFolders = true;
                }
                else
                {
                    parentFolder = m_clientContext.Web.GetFolderByServerRelativeUrl(strRelativeFolderPath);
                }
            }
            // The ExecuteQuery inside each DoesFolderExist call also sends any Folders.Add still
            // pending, so a new folder reaches the server before its child is checked. This last
            // call sends only the final addition.
            if (bCreatedFolders)
            {
                m_clientContext.ExecuteQuery();
            }
        }

        /// <summary>
        /// Tests for the existance of the given folder
        /// </summary>
        /// <param name="folderRelativeURL">Relative Folder Path on the server</param>
        /// <returns></returns>
        private bool DoesFolderExist(string folderRelativeURL)
        {
            bool bDoesExist = false;

            CheckClientContextIsValid();

            Web currentWeb = m_clientContext.Web;
            // This loads the web on every call, which costs one extra round trip per folder
            // segment checked.
            m_clientContext.Load(currentWeb);
            m_clientContext.ExecuteQuery();

            // Any exception counts as "not found", including permission or network errors.
            try
            {
                Folder folder = currentWeb.GetFolderByServerRelativeUrl(folderRelativeURL);
                m_clientContext.Load(folder);
                m_clientContext.ExecuteQuery();
                bDoesExist = true;
            }
            catch (Exception)
            { }

            return bDoesExist;
        }

        /// <summary>
        /// Loops through a list of column names and sets values for file       
        /// </summary>
        /// <param name="fileRelativeUrl">relative url of the field to set metadata onto</param>
        /// <param name="arColumnInfoArray">Column Info composed of column name and column value to be set</param>
        public void SetMetaDataOnFile(string fileRelativeUrl, ColumnInfo[] arColumnInfoArray)
        {
            try
            {
                CheckClientContextIsValid();

                File file = m_clientContext.Web.GetFileByServerRelativeUrl(fileRelativeUrl);
                m_clientContext.Load(file);
                // The file must load first. A missing file fails here, before any column is set.
                m_clientContext.ExecuteQuery();
                for (int i = 0; i < arColumnInfoArray.Length; i++)
                {
                    file.ListItemAllFields[arColumnInfoArray[i].m_ColumnName] = arColumnInfoArray[i].m_ColumnValue;
                    // Each Update is only queued. All column values are sent in the single
                    // ExecuteQuery below. An empty array still sends one query, and a null array
                    // throws NullReferenceException, which is recorded.
                    file.ListItemAllFields.Update();
                }

                m_clientContext.ExecuteQuery();
            }
            catch (Exception e)
            {
                m_InnerExceptionMessage = e.GetBaseException().Message + "SetMetaDataOnFile Fails";
                throw;
            }
        }
        private void CheckClientContextIsValid()
        {
            // NullReferenceException is the type DoesFileExist rethrows. Changing the type here
            // would make a missing context read as "file does not exist".
            if (m_clientContext == null)
                throw new NullReferenceException("Sharepoint Client Context is null");
        }
        /// <summary>
        /// This function calls the rpc service to convert a url into the web url and the path of the file or folder relative to the web url
        /// </summary>
        /// <param name="strURL">Raw URL</param>
        /// <param name="strProtocol">String Protocol</param>
        /// <param name="strHost">String Host</param>
        /// <param name="strSitePath">String site path</param>
        /// <param name="strDocPath">String relative Sharepoint Path</param>
        /// <param name="nPort">int port</param>
        public void UrlToWebUrl(string strURL, out string strProtocol, out string strHost,
            out string strSitePath, out string strDocPath, out int nPort)
        {
            try
            {
                CheckClientContextIsValid();
                string strAbsolutePath;
                // Only the path of strURL is used in the request. The POST always goes to the
                // server given to Initialize, whatever host strURL names.
                SplitUrl(strURL, out strProtocol, out strHost, out strAbsolutePath, out nPort);
                HttpWebRequest urlToWebUrlRequest = CreateUrlToWebURlWebRequest(strAbsolutePath);
                GetUrlToWebUrlResponse(ref urlToWebUrlRequest, out strSitePath, out strDocPath);

            }
            catch (Exception e)
            {
                m_InnerExceptionMessage = e.GetBaseException().Message;
                throw;
            }
        }
        /// <summary>
        /// Helper function to split up a URL
        /// </summary>
        /// <param name="strURL"></param>
        /// <param name="strProtocol"></param>
        /// <param name="strHost"></param>
        /// <param name="strAbsolutePath"></param>
        /// <param name="nPort"></param>
        private void SplitUrl(string strURL, out string strProtocol, out string strHost, out string strAbsolutePath, out int nPort)
        {
            try
            {
                Uri uri = new Uri(strURL);
                if (uri.Scheme == Uri.UriSchemeHttp)
                {
                    strProtocol = "http";
                }
                else if (uri.Scheme == Uri.UriSchemeHttps)
                {
                    strProtocol = "https";
                }
                else
                {
                    throw new ArgumentException("UrlToWebUrl Fails - invalid URI protocol");
                }
                strHost = uri.Host;
                nPort = uri.Port;
                // AbsolutePath is already percent-encoded, for example
                // "/sites/a/Shared%20Documents/x.pdf". A URL without an explicit port reports 80
                // or 443.
                strAbsolutePath = uri.AbsolutePath;
            }
            catch (Exception e)
            {
                m_InnerExceptionMessage = e.GetBaseException().Message;
                throw;
            }
        }

        /// <summary>
        /// Helper function - creates the URL to Web Url webrequest 
        /// </summary>
        /// <param name="strAbsolutePath"></param>
        /// <returns></returns>
        private HttpWebRequest CreateUrlToWebURlWebRequest(string strAbsolutePath)
        {
            ServicePointManager.Expect100Continue = false;
            string strFullPath = m_sServerUrl + SHTML_DLL_PATH; //always post to this location
            HttpWebRequest request = GetInitializedWebRequest(strFullPath, "POST");
            request.ContentType = CONTENT_TYPE_VALUE;
            request.Headers.Add(FRONTPAGE_EXTENSIONS_CONTENT_TYPE, CONTENT_TYPE_VALUE);
            request.AllowAutoRedirect = false;
            request.UserAgent = CLAIMS_AUTH_PUT_USER_AGENT;
            request.Headers.Add("Accept-Language", "en-us");
            request.Headers.Add("Translate", "F");
            request.Headers.Add("Cache-Control", "no-cache");
            string strContent = string.Format(URL_TO_WEB_URL_RPC_METHOD, strAbsolutePath);
            // ASCII is enough because the escaped path contains only ASCII characters. Any other
            // character would be replaced.
            byte[] byteArray = Encoding.ASCII.GetBytes(strContent);
            request.ContentLength = byteArray.Length;
            // The body must be written and closed before GetResponse is called on this request.
            System.IO.Stream dataStream = request.GetRequestStream();
            dataStream.Write(byteArray, 0, byteArray.Length);
            dataStream.Close();
            return request;
        }
        private void GetUrlToWebUrlResponse(ref HttpWebRequest request, out string strSitePath, out string strDocPath)
        {
            string strResponse = SendHttpRequestGetResponse(ref request);

            string strHeader = WEB_URL_RESPONSE_HEADER;
            int nStartTokenIndex = strResponse.IndexOf(strHeader);

            if (nStartTokenIndex == -1)
            {
                throw new ArgumentException("GetUrlToWebUrl - could not find WebUrl");
            }
            // The value runs from the marker to the next "\n". A response such as
            // "<p>webUrl=/sites/team\n" gives "/sites/team". With no newline after the marker,
            // Substring throws ArgumentOutOfRangeException.
            strSitePath = strResponse.Substring(nStartTokenIndex + strHeader.Length);
            int nEndIndex = strSitePath.IndexOf("\n");
            strSitePath = strSitePath.Substring(0, nEndIndex);
            // A root web "/" becomes "", so that site path plus document path does not start with
            // "//".
            if (strSitePath == "/")
            {
                strSitePath = "";
            }
            strSitePath = Uri.EscapeUriString(strSitePath);

            strHeader = FILE_URL_RESPONSE_HEADER;
            nStartTokenIndex = strResponse.IndexOf(strHeader);

            if (nStartTokenIndex == -1)
            {
                throw new ArgumentException("GetUrlToWebUrl - could not find fileUrl");
            }
            strDocPath = strResponse.Substring(nStartTokenIndex + strHeader.Length);
            nEndIndex = strDocPath.IndexOf("\n");
            strDocPath = strDocPath.Substring(0, nEndIndex);
            // Example: "Shared Documents/a/" becomes "/Shared Documents/a", then
            // "/Shared%20Documents/a". An empty value stays empty.
            if (strDocPath.Length > 0 && strDocPath.IndexOf('/') != 0)
            {
                strDocPath = '/' + strDocPath; //we need a leading /
            }
            strDocPath = strDocPath.TrimEnd('/');
            strDocPath = Uri.EscapeUriString(strDocPath);
        }



        /// <summary>
        /// This function checks to see if the /_VTI_BIN/shtml.dll /_vti_rpc for existance - due to hardening this is no longer
        /// viable in sharepoint 2013 or higher
        /// </summary>
        /// <param name="dstUrl"></param>
        /// <param name="strResponse"></param>
        public void TestWebFormExistance(string dstUrl, out string strResponse)
        {
            try
            {

                CheckClientContextIsValid();
                HttpWebRequest request = CreateTestWebFormRequest(dstUrl);
                strResponse = SendHttpRequestGetResponse(ref request);
            }
            catch (Exception e)
            {
                m_InnerExceptionMessage = e.GetBaseException().Message;
                throw;
            }
        }
        /// <summary>
        /// Helper function - creates our test web form request
        /// </summary>
        /// <param name="dstUrl"></param>
        /// <returns></returns>
        private HttpWebRequest CreateTestWebFormRequest(string dstUrl)
        {
            string strProtocol;
            string strHost;
            string strSitePath;
            string strDocPath;
            int nPort;
            // This calls the public UrlToWebUrl, so a failure there records its message before
            // TestWebFormExistance records it again.
            UrlToWebUrl(dstUrl, out strProtocol, out strHost, out strSitePath, out strDocPath, out nPort);
            // The server-relative site path follows the scheme and host of m_sServerUrl. For a
            // root web (site path "") the request goes to "/_vti_bin/owssvr.dll?location=..."
            // followed by the document path.
            string strRequestURL = string.Format(WEB_FORM_EXISTANCE_COMMAND, strSitePath, strDocPath);
            strRequestURL = new Uri(m_sServerUrl).GetLeftPart(UriPartial.Authority) + strRequestURL;
            ServicePointManager.Expect100Continue = false;
            HttpWebRequest request = GetInitializedWebRequest(strRequestURL, "HEAD");
            request.ContentLength = 0;
            return request;
        }


        public void PageExists(string strUrl, out bool bExists)
        {
            try
            {

                // The URL is used as given, not joined to m_sServerUrl, and the context is not
                // checked first.
                HttpWebRequest request = GetInitializedWebRequest(strUrl, "HEAD");
                request.ContentLength = 0;
                bExists = false;
                SendHttpRequestGetResponse(ref request);
                bExists = true;
            }
            catch (WebException e) when ((e.Response as HttpWebResponse)?.StatusCode == HttpStatusCode.NotFound)
            {
                e.Response.Close();
                bExists = false;
            }
            catch (Exception e)
            {
                m_InnerExceptionMessage = e.GetBaseException().Message;
                throw;
            }
        }

        /// <summary>
        /// Returns a File object by name
        /// </summary>
        /// <param name="strFullFilePath">full file path</param>
        /// <returns></returns>
        public File GetFileByFullUrl(string strFullFilePath)
        {
            try
            {
                Uri fileUri = new Uri(strFullFilePath);
                // Only the path is used, so the host in strFullFilePath is ignored. It is decoded
                // because GetFileByServerRelativeUrl takes an unescaped path: "%20" becomes " ".
                File file = m_clientContext.Web.GetFileByServerRelativeUrl(Uri.UnescapeDataString(fileUri.AbsolutePath));
                m_clientContext.Load(file);
                m_clientContext.ExecuteQuery();
                return file;
            }
            catch (Exception e)
            {
                m_InnerExceptionMessage = e.GetBaseException().Message;
                throw;
            }
        }


        /// <summary>
        /// Uses the File Object returned from CSOM to determine check out type and user
        /// </summary>
        /// <param name="fileRelativeUrl">Server relative url of the change control state to check</param>
        /// <param name="state">Check out state of the file</param>
        /// <param name="strCheckedOutUser">Name of the user that has the file checked out (can be empty string if not checked out)</param>
        public void GetSourceControlState(string fileRelativeUrl, out SPCheckoutStatus state, out string strCheckedOutUser)
        {
            try
            {
                CheckClientContextIsValid();

                File file = m_clientContext.Web.GetFileByServerRelativeUrl(fileRelativeUrl);
                m_clientContext.Load(file);
                m_clientContext.ExecuteQuery();

                state = (SPCheckoutStatus)file.CheckOutType;
                strCheckedOutUser = "";
                // The checking-out user is loaded only when the file is checked out, which costs a
                // second round trip. Otherwise the user stays "".
                if (file.CheckOutType == CheckOutType.Offline || file.CheckOutType == CheckOutType.Online)
                {
                    User checkedOutUser = file.CheckedOutByUser;
                    m_clientContext.Load(checkedOutUser);
                    m_clientContext.ExecuteQuery();
                    strCheckedOutUser = checkedOutUser.LoginName;

                }
            }
            catch (Exception e)
            {
                m_InnerExceptionMessage = e.GetBaseException().Message + "GetSourceControlState Fails";
                throw;
            }
        }

        /// <summary>
        /// Checks out the file
        /// </summary>
        /// <param name="fileRelativeUrl">Server relative url of the file to put into a checked out state</param>
        public void CheckOutFile(string fileRelativeUrl)
        {
            try
            {
                CheckClientContextIsValid();

                File file = m_clientContext.Web.GetFileByServerRelativeUrl(fileRelativeUrl);
                // CheckOut is queued together with the Load, so a refused checkout surfaces as an
                // exception from ExecuteQuery.
                file.CheckOut();
                m_clientContext.Load(file);
                m_clientContext.ExecuteQuery();
            }
            catch (Exception e)
            {
                m_InnerExceptionMessage = e.GetBaseException().Message + " CheckOutFile Fails";
                throw;
            }
        }
        /// <summary>
        /// Reverts a file checkout
        /// </summary>
        /// <param name="fileRelativeUrl">Server relative url of the file to Undo the checked out state</param>
        public void UndoCheckout(string fileRelativeUrl)
        {
            try
            {
                CheckClientContextIsValid();

                File file = m_clientContext.Web.GetFileByServerRelativeUrl(fileRelativeUrl);
                file.UndoCheckOut();
                m_clientContext.Load(file);
                m_clientContext.ExecuteQuery();
            }
            catch (Exception e)
            {
                m_InnerExceptionMessage = e.GetBaseException().Message + " UndoCheckout Fails";
                throw;
            }
        }

        /// <summary>
        /// Ceacks in a file on the server, along with checkin comment
        /// </summary>
        /// <param name="strRealtiveUrl">Relative url to the relative file</param>
        /// <param name="strComment">Checkin Comment</param>
        /// <param name="checkinType">Checkin type - must be one of the enumerations</param>
        public void CheckInFile(string strRealtiveUrl, string strComment, SPCheckinType checkinType)
        {
            try
            {
                CheckClientContextIsValid();

                File file = m_clientContext.Web.GetFileByServerRelativeUrl(strRealtiveUrl);
                // SPCheckinType numbers differ from CheckinType's, so the type is mapped by name.
                file.CheckIn(strComment, checkinType == SPCheckinType.SPMajorCheckin ? CheckinType.MajorCheckIn
                    : checkinType == SPCheckinType.SPMinorCheckin ? CheckinType.MinorCheckIn : CheckinType.OverwriteCheckIn);
                m_clientContext.Load(file);
                m_clientContext.ExecuteQuery();
            }
            catch (Exception e)
            {
                m_InnerExceptionMessage = e.GetBaseException().Message + " CheckInFile Fails";
                throw;
            }
        }
        /// <summary>
        /// Determines if a file exists at torgetted URL
        /// </summary>
        /// <param name="strRelativeUrl">Relative URL</param>
        /// <param name="bDoesExist">Out parameter to determine existance of file</param>
        public void DoesFileExist(string strRelativeUrl, out bool bDoesExist)
        {
            // This is set before the try so the out value is false on every swallowed failure.
            bDoesExist = false;
            try
            {
                CheckClientContextIsValid();

                File file = m_clientContext.Web.GetFileByServerRelativeUrl(strRelativeUrl);
                m_clientContext.Load(file);
                m_clientContext.ExecuteQuery();
                bDoesExist = true;
            }
            catch (NullReferenceException e)
            {
                m_InnerExceptionMessage = e.GetBaseException().Message + " DoesFileExist Fails";
                throw;
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Hydrates an Execution Web Request
        /// </summary>
        /// <param name="strfullUrl">Url to the request resource</param>
        /// <param name="strMethod">Supported method GET|HEAD|POST|PUT for Sharepoint</param>
        /// <returns></returns>
        private HttpWebRequest GetInitializedWebRequest(string strfullUrl, string strMethod)
        {
            try
            {
                ServicePointManager.Expect100Continue = false;
                HttpWebRequest request = System.Net.WebRequest.Create(strfullUrl) as HttpWebRequest;
                // Claims mode sends the cookies from sign-in. Other modes reuse whatever
                // credentials the context holds.
                if (m_bUsingClaimsBasedAuthentication)
                {
                    request.CookieContainer = m_CookieContainer;
                }
                else
                {
                    request.Credentials = m_clientContext.Credentials;
                }
                request.Method = strMethod; 
                request.AllowAutoRedirect = false;
                request.UserAgent = CLAIMS_AUTH_PUT_USER_AGENT; 
                request.Headers.Add("Cache-Control", "no-cache");
                return request;
            }
            catch (Exception e)
            {
                m_InnerExceptionMessage = e.GetBaseException().Message + "GetInitializeWebRequest Fails";
                throw;
            }
        }
        /// <summary>
        /// Executes a web request and returns the web repsponse
        /// </summary>
        /// <param name="request">The Web Request to execute</param>
        /// <returns></returns>
        private string SendHttpRequestGetResponse(ref HttpWebRequest request)
        {
            // GetResponse throws WebException for error status codes. With AllowAutoRedirect
            // false, a redirect is returned here instead of being followed.
            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            using (System.IO.StreamReader reader = new System.IO.StreamReader(response.GetResponseStream()))
            {
                return reader.ReadToEnd();
            }
        }

    }
}
