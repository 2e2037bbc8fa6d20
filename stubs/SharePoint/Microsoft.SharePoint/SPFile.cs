// Stand-in for the SharePoint host: part of the SharePoint stand-in, not the real product.
// Files and folders of a web, kept in memory by server-relative URL.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.UI.WebControls.WebParts;
using Microsoft.SharePoint.WebPartPages;

namespace Microsoft.SharePoint
{
    public class SPFile
    {
        public enum SPCheckOutType
        {
            Online,
            Offline,
            None
        }

        // What the web stores for one file.
        internal class Content
        {
            public byte[] Bytes = new byte[0];
            public DateTime TimeLastModified = DateTime.Now;
            public SPUser CheckedOutBy;
        }

        private readonly SPWeb web;

        internal SPFile(SPWeb web, string serverRelativeUrl)
        {
            this.web = web;
            ServerRelativeUrl = serverRelativeUrl;
        }

        public SPWeb Web
        {
            get { return web; }
        }

        public string ServerRelativeUrl { get; private set; }

        public string Url
        {
            get { return ServerRelativeUrl.Substring(web.ServerRelativeUrl.TrimEnd('/').Length).TrimStart('/'); }
        }

        public string Name
        {
            get { return ServerRelativeUrl.Substring(ServerRelativeUrl.LastIndexOf('/') + 1); }
        }

        /// <summary>True for a stored file and for a web part page that holds web parts.</summary>
        public bool Exists
        {
            get { return Stored != null || SPLimitedWebPartManager.HasPage(web, ServerRelativeUrl); }
        }

        public long Length
        {
            get { return Stored == null ? 0 : Stored.Bytes.Length; }
        }

        public DateTime TimeLastModified
        {
            get { return Stored == null ? DateTime.MinValue : Stored.TimeLastModified; }
        }

        public SPFolder ParentFolder
        {
            get { return new SPFolder(web, ServerRelativeUrl.Substring(0, ServerRelativeUrl.LastIndexOf('/'))); }
        }

        /// <summary>The library item of the file, when the file is in a library.</summary>
        public SPListItem Item
        {
            get
            {
                SPList library = Library;
                return library == null ? null : library.Items.Cast<SPListItem>().FirstOrDefault(i => string.Equals(i.Name, Name, StringComparison.OrdinalIgnoreCase));
            }
        }

        public SPCheckOutType CheckOutType
        {
            get { return Stored == null || Stored.CheckedOutBy == null ? SPCheckOutType.None : SPCheckOutType.Online; }
        }

        public SPUser CheckedOutByUser
        {
            get { return Stored == null ? null : Stored.CheckedOutBy; }
        }

        public byte[] OpenBinary()
        {
            return (byte[])Existing.Bytes.Clone();
        }

        public Stream OpenBinaryStream()
        {
            return new MemoryStream(OpenBinary(), false);
        }

        public void SaveBinary(byte[] content)
        {
            Content stored = Existing;
            stored.Bytes = (byte[])content.Clone();
            stored.TimeLastModified = DateTime.Now;
        }

        public void CheckOut()
        {
            Content stored = Existing;
            if (stored.CheckedOutBy != null)
                throw new SPException(string.Format("The file {0} is checked out by {1}.", ServerRelativeUrl, stored.CheckedOutBy.LoginName));
            stored.CheckedOutBy = web.CurrentUser ?? web.Site.EnsureDefaultUser();
        }

        /// <summary>
        /// In this stub the comment is ignored and no version is made. SharePoint keeps the comment
        /// as the file's check-in comment.
        /// </summary>
        public void CheckIn(string comment)
        {
            Existing.CheckedOutBy = null;
        }

        public void UndoCheckOut()
        {
            Existing.CheckedOutBy = null;
        }

        public void Delete()
        {
            if (Stored == null)
                throw new SPException(string.Format("The file {0} does not exist.", ServerRelativeUrl));
            SPListItem item = Item;
            if (item != null)
                item.Delete();
            web.Files.Remove(ServerRelativeUrl);
        }

        public SPLimitedWebPartManager GetLimitedWebPartManager(PersonalizationScope scope)
        {
            return new SPLimitedWebPartManager(web, ServerRelativeUrl, scope);
        }

        public override string ToString()
        {
            return Url;
        }

        private Content Stored
        {
            get
            {
                Content content;
                return web.Files.TryGetValue(ServerRelativeUrl, out content) ? content : null;
            }
        }

        private Content Existing
        {
            get
            {
                Content content = Stored;
                if (content == null)
                    throw new FileNotFoundException(string.Format("The file {0} does not exist.", ServerRelativeUrl));
                return content;
            }
        }

        private SPList Library
        {
            get
            {
                string folder = ServerRelativeUrl.Substring(0, ServerRelativeUrl.LastIndexOf('/'));
                return web.Lists.Cast<SPList>().FirstOrDefault(l => l.IsLibrary && string.Equals(l.RootFolder.ServerRelativeUrl, folder, StringComparison.OrdinalIgnoreCase));
            }
        }
    }

    public class SPFolder
    {
        private readonly SPWeb web;

        internal SPFolder(SPWeb web, string serverRelativeUrl)
        {
            this.web = web;
            ServerRelativeUrl = serverRelativeUrl.Length > 1 ? serverRelativeUrl.TrimEnd('/') : serverRelativeUrl;
        }

        public string ServerRelativeUrl { get; private set; }

        public string Url
        {
            get { return ServerRelativeUrl.Substring(web.ServerRelativeUrl.TrimEnd('/').Length).TrimStart('/'); }
        }

        public string Name
        {
            get { return ServerRelativeUrl.Substring(ServerRelativeUrl.LastIndexOf('/') + 1); }
        }

        public bool Exists
        {
            get
            {
                return web.Lists.Cast<SPList>().Any(l => SPUrl.IsUnder(l.RootFolder.ServerRelativeUrl, ServerRelativeUrl))
                    || web.Files.Keys.Any(k => SPUrl.IsUnder(k, ServerRelativeUrl) && !string.Equals(k, ServerRelativeUrl, StringComparison.OrdinalIgnoreCase));
            }
        }

        public SPFolder ParentFolder
        {
            get { return new SPFolder(web, ServerRelativeUrl.Substring(0, Math.Max(1, ServerRelativeUrl.LastIndexOf('/')))); }
        }

        public SPFileCollection Files
        {
            get { return new SPFileCollection(web, this); }
        }

        public SPFolderCollection SubFolders
        {
            get { return new SPFolderCollection(web, this); }
        }

        /// <summary>The folder's property bag (the stand-in keeps none).</summary>
        public Hashtable Properties
        {
            // Each read gives a new empty table, so values put into it are lost. SharePoint keeps
            // the folder's property bag and saves it when the folder is updated.
            get { return new Hashtable(); }
        }
    }

    public class SPFileCollection : IEnumerable
    {
        private readonly SPWeb web;

        internal SPFileCollection(SPWeb web, SPFolder folder)
        {
            this.web = web;
            Folder = folder;
        }

        public SPFolder Folder { get; private set; }

        private List<SPFile> Items
        {
            get
            {
                return web.Files.Keys
                    .Where(k => string.Equals(k.Substring(0, k.LastIndexOf('/')), Folder.ServerRelativeUrl, StringComparison.OrdinalIgnoreCase))
                    .OrderBy(k => k, StringComparer.OrdinalIgnoreCase)
                    .Select(k => new SPFile(web, k)).ToList();
            }
        }

        public int Count
        {
            get { return Items.Count; }
        }

        public SPFile this[int index]
        {
            get { return Items[index]; }
        }

        /// <summary>The file at a URL (absolute, server-relative or relative to the web).</summary>
        public SPFile this[string url]
        {
            get { return web.GetFile(url); }
        }

        /// <summary>Stores a file in the folder; in a library (or a folder of it) it also adds the library item.</summary>
        public SPFile Add(string url, byte[] content, bool overwrite)
        {
            string path = url.Contains("/") ? SPUrl.ServerRelative(web, url) : SPUrl.Combine(Folder.ServerRelativeUrl, url);
            SPFile file = new SPFile(web, path);
            if (web.Files.ContainsKey(path) && !overwrite)
                throw new SPException(string.Format("A file named {0} already exists.", path));
            bool isNew = !web.Files.ContainsKey(path);
            web.Files[path] = new SPFile.Content { Bytes = (byte[])content.Clone() };
            SPList library = web.Lists.Cast<SPList>().FirstOrDefault(l => l.IsLibrary && SPUrl.IsUnder(file.ParentFolder.ServerRelativeUrl, l.RootFolder.ServerRelativeUrl));
            if (library != null && isNew)
            {
                SPListItem item = library.Items.Add();
                item["FileLeafRef"] = file.Name;
                item["FileRef"] = path;
                item["Title"] = Path.GetFileNameWithoutExtension(file.Name);
                item.Update();
            }
            return file;
        }

        public SPFile Add(string url, byte[] content)
        {
            return Add(url, content, false);
        }

        public IEnumerator GetEnumerator()
        {
            return Items.GetEnumerator();
        }
    }

    public class SPFolderCollection : IEnumerable
    {
        private readonly SPWeb web;

        internal SPFolderCollection(SPWeb web, SPFolder folder)
        {
            this.web = web;
            Folder = folder;
        }

        public SPFolder Folder { get; private set; }

        public SPFolder this[string url]
        {
            get { return web.GetFolder(url); }
        }

        private List<SPFolder> Items
        {
            get
            {
                string root = Folder.ServerRelativeUrl.TrimEnd('/') + "/";
                return web.Files.Keys.Concat(web.Lists.Cast<SPList>().Select(l => l.RootFolder.ServerRelativeUrl + "/"))
                    .Where(k => k.StartsWith(root, StringComparison.OrdinalIgnoreCase) && k.IndexOf('/', root.Length) > 0)
                    .Select(k => k.Substring(0, k.IndexOf('/', root.Length)))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .Select(k => new SPFolder(web, k)).ToList();
            }
        }

        public int Count
        {
            get { return Items.Count; }
        }

        public IEnumerator GetEnumerator()
        {
            return Items.GetEnumerator();
        }
    }
}
