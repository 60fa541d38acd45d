// Stand-in for Microsoft.SharePoint.Client (the SharePoint client object model) on non-Windows
// builds: it answers from the host description named by WINDOWS_HOST, file sharepoint.json, which
// names each site, its title and, for each document library, the folder where its files land.
// Only the members that MimeRa calls are here.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq.Expressions;
using System.Net;
using Newtonsoft.Json.Linq;

namespace Microsoft.SharePoint.Client
{
    /// <summary>
    /// As in the client object model, Load and Add only queue work; ExecuteQuery runs the queue
    /// against the site.
    /// </summary>
    public class ClientContext : IDisposable
    {
        private readonly List<Action<JObject>> pending = new List<Action<JObject>>();

        public ClientContext(string webFullUrl)
        {
            Url = webFullUrl;
            Web = new Web(this);
        }

        internal string Url { get; }

        public Web Web { get; }

        public void Load<T>(T clientObject, params Expression<Func<T, object>>[] retrievals) where T : ClientObject
        {
            pending.Add(clientObject.Retrieve);
        }

        internal void AddQuery(Action<JObject> query)
        {
            pending.Add(query);
        }

        /// <summary>
        /// The site is the sharepoint.json entry whose name is this context's URL (case and a
        /// final slash aside); a site that is not described answers 404, as an unknown site does.
        /// </summary>
        public void ExecuteQuery()
        {
            JObject site = null;
            foreach (JProperty entry in ((Host.Load("sharepoint.json") as JObject) ?? new JObject()).Properties())
            {
                if (string.Equals(entry.Name.TrimEnd('/'), Url.TrimEnd('/'), StringComparison.OrdinalIgnoreCase))
                {
                    site = (JObject)entry.Value;
                }
            }
            if (site == null)
            {
                throw new WebException("The remote server returned an error: (404) Not Found.");
            }
            List<Action<JObject>> queries = new List<Action<JObject>>(pending);
            pending.Clear();
            foreach (Action<JObject> query in queries)
            {
                query(site);
            }
        }

        public void Dispose()
        {
        }
    }

    public abstract class ClientObject
    {
        internal ClientObject(ClientContext context)
        {
            Context = context;
        }

        internal ClientContext Context { get; }

        /// <summary>
        /// Fills the loaded properties from the site's description.
        /// </summary>
        internal virtual void Retrieve(JObject site)
        {
        }
    }

    public class ServerException : Exception
    {
        internal ServerException(string message)
            : base(message)
        {
        }
    }

    public class Web : ClientObject
    {
        internal Web(ClientContext context)
            : base(context)
        {
        }

        public string Title { get; private set; }

        public ListCollection Lists => new ListCollection(Context);

        internal override void Retrieve(JObject site)
        {
            Title = (string)Host.Get(site, "Title");
        }
    }

    public class ListCollection : ClientObject
    {
        internal ListCollection(ClientContext context)
            : base(context)
        {
        }

        public List GetByTitle(string title)
        {
            return new List(Context, title);
        }
    }

    /// <summary>
    /// A document library: its "Lists" entry in sharepoint.json names the folder (absolute, or
    /// relative to the host description) that holds its files.
    /// </summary>
    public class List : ClientObject
    {
        private readonly string title;

        internal List(ClientContext context, string title)
            : base(context)
        {
            this.title = title;
        }

        public Folder RootFolder => new Folder(Context, this);

        internal string GetFolderPath(JObject site)
        {
            string folder = (string)Host.Get(Host.Get(site, "Lists"), title);
            if (folder == null)
            {
                throw new ServerException(string.Format("List '{0}' does not exist at site with URL '{1}'.", title, Context.Url.TrimEnd('/')));
            }
            return Path.Combine(Environment.GetEnvironmentVariable("WINDOWS_HOST"), folder);
        }
    }

    public class Folder : ClientObject
    {
        private readonly List list;

        internal Folder(ClientContext context, List list)
            : base(context)
        {
            this.list = list;
        }

        public FileCollection Files => new FileCollection(Context, list);
    }

    public class FileCreationInformation
    {
        public byte[] Content { get; set; }

        public bool Overwrite { get; set; }

        public string Url { get; set; }
    }

    public class FileCollection : ClientObject
    {
        private readonly List list;

        internal FileCollection(ClientContext context, List list)
            : base(context)
        {
            this.list = list;
        }

        /// <summary>
        /// Queues the upload: ExecuteQuery writes the content into the library's folder, and
        /// refuses to replace a file of that name unless Overwrite is set.
        /// </summary>
        public File Add(FileCreationInformation parameters)
        {
            byte[] content = parameters.Content;
            bool overwrite = parameters.Overwrite;
            string name = parameters.Url;
            Context.AddQuery(site =>
            {
                string folder = list.GetFolderPath(site);
                string path = Path.Combine(folder, name);
                if (!overwrite && System.IO.File.Exists(path))
                {
                    throw new ServerException(string.Format("A file with the name {0} already exists.", name));
                }
                Directory.CreateDirectory(folder);
                System.IO.File.WriteAllBytes(path, content);
            });
            return new File(Context);
        }
    }

    public class File : ClientObject
    {
        internal File(ClientContext context)
            : base(context)
        {
        }

        public ListItem ListItemAllFields => new ListItem(Context);
    }

    /// <summary>
    /// The list item of an uploaded file. No field is set on it, so Update has nothing to write.
    /// </summary>
    public class ListItem : ClientObject
    {
        internal ListItem(ClientContext context)
            : base(context)
        {
        }

        public void Update()
        {
        }
    }

    public class WebRequestEventArgs : EventArgs
    {
        internal WebRequestEventArgs(WebRequestExecutor executor)
        {
            WebRequestExecutor = executor;
        }

        public WebRequestExecutor WebRequestExecutor { get; }
    }

    public class WebRequestExecutor
    {
        internal WebRequestExecutor(HttpWebRequest request)
        {
            WebRequest = request;
        }

        public HttpWebRequest WebRequest { get; }
    }
}
