// Stand-in for the client objects of the SharePoint client library (Microsoft.SharePoint.Client),
// which no registry here serves: only the members that src/Pelteno calls. Loaded properties hold
// their values only after ClientContext.ExecuteQuery.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Microsoft.SharePoint.Client
{
    /// <summary>
    /// An object on the site, named by its server-relative url
    /// </summary>
    public abstract class ClientObject
    {
        internal readonly ClientContext m_context;
        internal readonly string m_strPath;

        internal ClientObject(ClientContext context, string strPath)
        {
            m_context = context;
            m_strPath = strPath;
        }

        /// <summary>
        /// The request that loads this object
        /// </summary>
        internal abstract string[] LoadCommand { get; }

        /// <summary>
        /// Takes the site's answer to LoadCommand
        /// </summary>
        internal abstract void Fill(string[] arValues);
    }

    public class Web : ClientObject
    {
        internal Web(ClientContext context)
            : base(context, "/")
        {
            Lists = new ListCollection(context);
        }

        public ListCollection Lists { get; private set; }

        public string ServerRelativeUrl { get; private set; }

        public string Url { get; private set; }

        public File GetFileByServerRelativeUrl(string serverRelativeUrl)
        {
            return new File(m_context, serverRelativeUrl);
        }

        public Folder GetFolderByServerRelativeUrl(string serverRelativeUrl)
        {
            return new Folder(m_context, serverRelativeUrl);
        }

        internal override string[] LoadCommand
        {
            get { return new[] { "web" }; }
        }

        internal override void Fill(string[] arValues)
        {
            ServerRelativeUrl = arValues[0];
            Url = arValues[1];
        }
    }

    /// <summary>
    /// The site's document libraries, to be queried with LINQ and loaded by ClientContext.LoadQuery.
    /// A query runs over the libraries that the last load brought.
    /// </summary>
    public class ListCollection : EnumerableQuery<List>
    {
        internal readonly ClientObject m_loader;

        internal ListCollection(ClientContext context)
            : this(new ListsLoader(context))
        {
        }

        private ListCollection(ListsLoader loader)
            : base(loader.m_lists)
        {
            m_loader = loader;
        }

        private class ListsLoader : ClientObject
        {
            internal readonly List<List> m_lists = new List<List>();

            internal ListsLoader(ClientContext context)
                : base(context, "/")
            {
            }

            internal override string[] LoadCommand
            {
                get { return new[] { "lists" }; }
            }

            internal override void Fill(string[] arValues)
            {
                m_lists.Clear();
                m_lists.AddRange(arValues.Where(s => s != "").Select(s => new List(m_context, s)));
            }
        }
    }

    public class List
    {
        internal List(ClientContext context, string strTitle)
        {
            Title = strTitle;
            RootFolder = new Folder(context, "/" + strTitle);
        }

        public string Title { get; private set; }

        public Folder RootFolder { get; private set; }
    }

    public class Folder : ClientObject
    {
        internal Folder(ClientContext context, string strPath)
            : base(context, strPath)
        {
            Folders = new FolderCollection(this);
        }

        public FolderCollection Folders { get; private set; }

        internal override string[] LoadCommand
        {
            get { return new[] { "folder", m_strPath }; }
        }

        /// <summary>
        /// The load only checks that the folder exists
        /// </summary>
        internal override void Fill(string[] arValues)
        {
        }
    }

    public class FolderCollection
    {
        private readonly Folder m_parent;

        internal FolderCollection(Folder parent)
        {
            m_parent = parent;
        }

        /// <summary>
        /// Queues the creation of a subfolder
        /// </summary>
        /// <returns>The new folder, usable before it is created</returns>
        public Folder Add(string url)
        {
            m_parent.m_context.AddQuery(null, "addfolder", m_parent.m_strPath, url);
            return new Folder(m_parent.m_context, m_parent.m_strPath.TrimEnd('/') + "/" + url);
        }
    }

    public class File : ClientObject
    {
        internal File(ClientContext context, string strPath)
            : base(context, strPath)
        {
            CheckedOutByUser = new User(context, strPath);
            ListItemAllFields = new ListItem(context, strPath);
        }

        public CheckOutType CheckOutType { get; private set; }

        public string UIVersionLabel { get; private set; }

        public User CheckedOutByUser { get; private set; }

        public ListItem ListItemAllFields { get; private set; }

        public void CheckOut()
        {
            m_context.AddQuery(null, "checkout", m_strPath);
        }

        public void UndoCheckOut()
        {
            m_context.AddQuery(null, "undocheckout", m_strPath);
        }

        public void CheckIn(string comment, CheckinType checkInType)
        {
            m_context.AddQuery(null, "checkin", m_strPath, ((int)checkInType).ToString(), comment);
        }

        /// <summary>
        /// Sends the stream at once as the file, overwriting it; the stand-in site always overwrites
        /// </summary>
        public static void SaveBinaryDirect(ClientContext context, string serverRelativeUrl, Stream stream, bool overwriteIfExists)
        {
            System.Net.HttpWebRequest request = context.CreateRequest(context.Url + serverRelativeUrl, "PUT");
            using (Stream requestStream = request.GetRequestStream())
            {
                stream.CopyTo(requestStream);
            }
            request.GetResponse().Close();
        }

        internal override string[] LoadCommand
        {
            get { return new[] { "file", m_strPath }; }
        }

        /// <summary>
        /// The answer holds the check-out type, the version label, then column names and values
        /// </summary>
        internal override void Fill(string[] arValues)
        {
            CheckOutType = (CheckOutType)int.Parse(arValues[0]);
            UIVersionLabel = arValues[1];
            for (int i = 2; i + 1 < arValues.Length; i += 2)
            {
                ListItemAllFields.m_values[arValues[i]] = arValues[i + 1];
            }
        }
    }

    public class User : ClientObject
    {
        internal User(ClientContext context, string strFilePath)
            : base(context, strFilePath)
        {
        }

        public string LoginName { get; private set; }

        internal override string[] LoadCommand
        {
            get { return new[] { "checkedoutby", m_strPath }; }
        }

        internal override void Fill(string[] arValues)
        {
            LoginName = arValues[0];
        }
    }

    /// <summary>
    /// The columns of a file
    /// </summary>
    public class ListItem
    {
        internal readonly Dictionary<string, object> m_values = new Dictionary<string, object>();
        private readonly List<string> m_changed = new List<string>();
        private readonly ClientContext m_context;
        private readonly string m_strFilePath;

        internal ListItem(ClientContext context, string strFilePath)
        {
            m_context = context;
            m_strFilePath = strFilePath;
        }

        public object this[string fieldName]
        {
            get
            {
                object value;
                m_values.TryGetValue(fieldName, out value);
                return value;
            }
            set
            {
                m_values[fieldName] = value;
                m_changed.Add(fieldName);
            }
        }

        /// <summary>
        /// Queues the columns set since the last Update
        /// </summary>
        public void Update()
        {
            List<string> arFields = new List<string> { "setfields", m_strFilePath };
            foreach (string strName in m_changed)
            {
                arFields.Add(strName);
                arFields.Add(Convert.ToString(m_values[strName]));
            }
            m_changed.Clear();
            m_context.AddQuery(null, arFields.ToArray());
        }
    }
}
