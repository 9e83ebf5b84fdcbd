using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Pelteno.Interop;
using Pelteno.SharepointInterop;
using SharePointStandIn;

// The tests share process-wide settings (ServicePointManager, the event log variable).
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Pelteno.Tests
{
    /// <summary>
    /// The stand-in site on a free port of 127.0.0.1, its web at strWebPath, over a new folder that
    /// holds the libraries Lib and Shared Documents, with one user
    /// </summary>
    public sealed class Site : IDisposable
    {
        public const string USER = @"CORP\alice";
        public const string PASSWORD = "secret";

        private readonly SharePointServer m_server;

        public Site(bool bAnonymous = false, string strVersion = "16.0.0.0", string strWebPath = "")
        {
            Folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(Folder, "Lib"));
            Directory.CreateDirectory(Path.Combine(Folder, "Shared Documents"));
            Url = "http://127.0.0.1:" + FreePort() + strWebPath + "/";
            m_server = new SharePointServer(Url, Folder, new[] { USER + ":" + PASSWORD }, bAnonymous);
            m_server.Version = strVersion;
            m_server.Start();
        }

        public string Folder { get; private set; }

        public string Url { get; private set; }

        public static int FreePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int nPort = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return nPort;
        }

        public SharepointAPI Connect(SPAuthenticationType authType = SPAuthenticationType.Default, string strUser = USER, string strPassword = PASSWORD)
        {
            SharepointAPI api = new SharepointAPI();
            api.Initialize(Url, strUser, strPassword, authType);
            return api;
        }

        /// <summary>
        /// Uploads as a COM caller does, through a NativeStream
        /// </summary>
        public static void Put(SharepointAPI api, string strUrl, byte[] arContent, bool bAllowCreateFolders = true)
        {
            api.PutDocument(new NativeStream(new MemoryStream(arContent)), strUrl, bAllowCreateFolders);
        }

        public static string Error(SharepointAPI api)
        {
            string strError;
            api.GetErrorString(out strError);
            return strError;
        }

        public void Dispose()
        {
            m_server.Dispose();
            Directory.Delete(Folder, true);
        }
    }
}
