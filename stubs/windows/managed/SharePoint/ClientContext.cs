// Stand-in for Microsoft.SharePoint.Client (the SharePoint client object model) on non-Windows
// builds: only the members that UploadFile.cs compiles against. Their one caller,
// UploadFile.SPUpload1, is reached by no route (the SharePoint upload runs a bundled program), so
// no site is described here and ExecuteQuery fails.
using System;
using System.Linq.Expressions;
using System.Net;

namespace Microsoft.SharePoint.Client
{
    public class ClientContext : IDisposable
    {
        public ClientContext(string webFullUrl)
        {
        }

        public Web Web { get; } = new Web();

        public void Load<T>(T clientObject, params Expression<Func<T, object>>[] retrievals) where T : ClientObject
        {
        }

        public void ExecuteQuery()
        {
            throw new NotSupportedException("No SharePoint site is described on this host.");
        }

        public void Dispose()
        {
        }
    }

    public abstract class ClientObject
    {
    }

    public class Web : ClientObject
    {
        public string Title { get; }

        public Folder GetFolderByServerRelativeUrl(string serverRelativeUrl) => new Folder();
    }

    public class Folder : ClientObject
    {
        public FileCollection Files { get; } = new FileCollection();
    }

    public class FileCreationInformation
    {
        public byte[] Content { get; set; }

        public bool Overwrite { get; set; }

        public string Url { get; set; }
    }

    public class FileCollection : ClientObject
    {
        public File Add(FileCreationInformation parameters) => new File();
    }

    public class File : ClientObject
    {
        public ListItem ListItemAllFields { get; } = new ListItem();
    }

    public class ListItem : ClientObject
    {
        public void Update()
        {
        }
    }

    public class WebRequestEventArgs : EventArgs
    {
        public WebRequestExecutor WebRequestExecutor { get; }
    }

    public class WebRequestExecutor
    {
        public HttpWebRequest WebRequest { get; }
    }
}
