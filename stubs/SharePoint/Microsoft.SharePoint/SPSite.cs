// Stand-in for the SharePoint host: part of the SharePoint stand-in, not the real product.
// The one site collection of the content web application, its webs and their property bags.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Linq;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Workflow;

namespace Microsoft.SharePoint
{
    public class SPSite : IDisposable
    {
        // Shared by every SPSite object opened on the same site collection.
        private class State
        {
            public Guid Id;
            public string Url;
            public SPWebApplication WebApplication;
            public SPWeb RootWeb;
            public readonly List<SPUser> Users = new List<SPUser>();
            public readonly List<SPGroup> Groups = new List<SPGroup>();
            public readonly List<SPRoleDefinition> Roles = new List<SPRoleDefinition>();
            public int NextUserId = 1;
            public SPFeatureCollection Features;
        }

        private readonly State state;
        private readonly string requestedPath;

        internal SPSite(SPWebApplication webApplication, string url)
        {
            state = new State();
            state.Url = url.TrimEnd('/');
            state.Id = SPFarm.StableId("site:" + state.Url);
            state.WebApplication = webApplication;
            // Only these two role definitions exist in this stub, so looking up another name such
            // as Contribute or Design through RoleDefinitions throws an SPException, whereas a
            // SharePoint site collection has those role definitions as well.
            state.Roles.Add(new SPRoleDefinition("Full Control", SPBasePermissions.FullMask));
            state.Roles.Add(new SPRoleDefinition("Read", SPBasePermissions.ViewListItems | SPBasePermissions.Open | SPBasePermissions.ViewPages));
            state.Features = new SPFeatureCollection(this);
            state.RootWeb = new SPWeb(this, null, ServerRelativeUrl, "Home");
            EnsureUser(SPUser.DefaultLoginName, null, null).IsSiteAdmin = true;
        }

        /// <summary>Opens the site collection that holds the URL; none holds a URL outside the web application.</summary>
        public SPSite(string requestUrl)
        {
            if (string.IsNullOrEmpty(requestUrl))
                throw new ArgumentNullException("requestUrl");
            SPSite site = Find(requestUrl);
            state = site.state;
            requestedPath = SPUrl.PathOf(requestUrl);
        }

        public SPSite(Guid id)
        {
            SPSite site = AllSites().FirstOrDefault(s => s.ID == id);
            if (site == null)
                throw new FileNotFoundException(string.Format("The site with the id {0} could not be found.", id));
            state = site.state;
        }

        /// <summary>Opens the site collection as the token's user.</summary>
        public SPSite(Guid id, SPUserToken userToken)
            : this(id)
        {
            UserToken = userToken;
        }

        public SPSite(string requestUrl, SPUserToken userToken)
            : this(requestUrl)
        {
            UserToken = userToken;
        }

        public SPUserToken UserToken { get; private set; }

        public bool CatchAccessDeniedException { get; set; }

        public Guid ID
        {
            get { return state.Id; }
        }

        public string Url
        {
            get { return state.Url; }
        }

        public string ServerRelativeUrl
        {
            get
            {
                string path = new Uri(state.Url).AbsolutePath.TrimEnd('/');
                return path.Length == 0 ? "/" : path;
            }
        }

        public SPWebApplication WebApplication
        {
            get { return state.WebApplication; }
        }

        public bool AllowUnsafeUpdates { get; set; }

        public SPWeb RootWeb
        {
            get { return state.RootWeb; }
        }

        public SPWebCollection AllWebs
        {
            get { return new SPWebCollection(AllWebsOf(RootWeb).ToList(), null); }
        }

        public SPFeatureCollection Features
        {
            get { return state.Features; }
        }

        /// <summary>The web at the URL this site was opened with, else the root web.</summary>
        public SPWeb OpenWeb()
        {
            // Every caller gets the one shared SPWeb object kept in the site state, so a change
            // made through one caller is seen by all others at once, unlike SharePoint, which
            // opens a new SPWeb object on each call.
            return requestedPath == null ? RootWeb : FindWeb(requestedPath) ?? RootWeb;
        }

        public SPWeb OpenWeb(Guid id)
        {
            SPWeb web = AllWebsOf(RootWeb).FirstOrDefault(w => w.ID == id);
            if (web == null)
                throw new FileNotFoundException(string.Format("The web with the id {0} could not be found.", id));
            return web;
        }

        /// <summary>
        /// When no web matches, this stub throws FileNotFoundException, unlike SharePoint, which
        /// hands back an SPWeb object whose Exists is false; code that tests Exists after this call
        /// never reaches its false branch here.
        /// </summary>
        public SPWeb OpenWeb(string url)
        {
            string path = SPUrl.PathOf(url.StartsWith("/") || url.Contains("://") ? url : SPUrl.Combine(ServerRelativeUrl, url));
            SPWeb web = AllWebsOf(RootWeb).FirstOrDefault(w => string.Equals(w.ServerRelativeUrl.TrimEnd('/'), path.TrimEnd('/'), StringComparison.OrdinalIgnoreCase));
            if (web == null)
                throw new FileNotFoundException(string.Format("The web at {0} could not be found.", url));
            return web;
        }

        /// <summary>
        /// Does nothing in this stub, unlike SharePoint, where disposing an SPSite frees the
        /// unmanaged resources it holds; here nothing is released, whether or not callers dispose
        /// it.
        /// </summary>
        public void Dispose()
        {
        }

        /// <summary>
        /// Empty in this stub, like Dispose, while SharePoint's Close releases the site object's
        /// resources.
        /// </summary>
        public void Close()
        {
        }

        internal SPUserCollection Users(Func<SPUser, bool> filter)
        {
            return new SPUserCollection(state.Users, filter);
        }

        internal SPGroupCollection Groups
        {
            get { return new SPGroupCollection(state.Groups); }
        }

        internal SPRoleDefinitionCollection Roles
        {
            get { return new SPRoleDefinitionCollection(state.Roles); }
        }

        internal SPUser EnsureDefaultUser()
        {
            return EnsureUser(SPUser.DefaultLoginName, null, null);
        }

        internal SPUser EnsureUser(string loginName, string name, string email)
        {
            lock (state.Users)
            {
                SPUser user = state.Users.Find(u => string.Equals(u.LoginName, loginName, StringComparison.OrdinalIgnoreCase));
                if (user == null)
                {
                    user = new SPUser(loginName, name, email);
                    user.ID = state.NextUserId++;
                    user.ParentSite = this;
                    state.Users.Add(user);
                }
                return user;
            }
        }

        // The web whose URL is the longest prefix of the path.
        internal SPWeb FindWeb(string path)
        {
            return AllWebsOf(RootWeb)
                .Where(w => SPUrl.IsUnder(path, w.ServerRelativeUrl))
                .OrderByDescending(w => w.ServerRelativeUrl.Length)
                .FirstOrDefault();
        }

        private static IEnumerable<SPWeb> AllWebsOf(SPWeb web)
        {
            yield return web;
            foreach (SPWeb child in web.SubWebs)
                foreach (SPWeb descendant in AllWebsOf(child))
                    yield return descendant;
        }

        private static IEnumerable<SPSite> AllSites()
        {
            return SPWebService.ContentService.WebApplications.SelectMany(w => w.Sites.Cast<SPSite>());
        }

        // The site whose URL best matches among the sites at the URL's scheme, host and port. A
        // file path or a URL outside the web applications is not in the farm.
        private static SPSite Find(string url)
        {
            Uri uri;
            if (!Uri.TryCreate(url, UriKind.Absolute, out uri) || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
                throw new FileNotFoundException(string.Format("The Web application at {0} could not be found.", url));
            string path = SPUrl.PathOf(url);
            SPSite best = AllSites().Where(s => Uri.Compare(new Uri(s.Url), uri, UriComponents.SchemeAndServer, UriFormat.Unescaped, StringComparison.OrdinalIgnoreCase) == 0 && SPUrl.IsUnder(path, s.ServerRelativeUrl))
                .OrderByDescending(s => s.ServerRelativeUrl.Length).FirstOrDefault();
            if (best == null)
                throw new FileNotFoundException(string.Format("The Web application at {0} could not be found.", url));
            return best;
        }
    }

    public class SPSiteCollection : IEnumerable
    {
        private readonly List<SPSite> sites;

        internal SPSiteCollection(List<SPSite> sites)
        {
            this.sites = sites;
        }

        public int Count
        {
            get { return sites.Count; }
        }

        public SPSite this[int index]
        {
            get { return sites[index]; }
        }

        public IEnumerator GetEnumerator()
        {
            return sites.GetEnumerator();
        }
    }

    public class SPWeb : IDisposable
    {
        private readonly List<SPWeb> subWebs = new List<SPWeb>();
        private readonly Hashtable allProperties = new Hashtable(StringComparer.OrdinalIgnoreCase);
        private readonly SPPropertyBag properties;
        private readonly SPListCollection lists;
        private readonly SPContentTypeCollection contentTypes;
        private readonly SPWorkflowTemplateCollection workflowTemplates = new SPWorkflowTemplateCollection();
        private readonly SPFeatureCollection features;
        // Files of this web by server-relative URL (case-insensitive): pages, gallery and library files.
        internal readonly Dictionary<string, SPFile.Content> Files = new Dictionary<string, SPFile.Content>(StringComparer.OrdinalIgnoreCase);

        internal SPWeb(SPSite site, SPWeb parent, string serverRelativeUrl, string title)
        {
            Site = site;
            ParentWeb = parent;
            ServerRelativeUrl = serverRelativeUrl;
            Title = title;
            ID = SPFarm.StableId("web:" + serverRelativeUrl.ToLowerInvariant());
            Created = DateTime.Now;
            string lcid = Environment.GetEnvironmentVariable("WELTETIA_LCID");
            uint language;
            // In this stub the language comes from the WELTETIA_LCID environment variable, falling
            // back to 1033 when it is unset or not a number, rather than from the site's settings
            // as in SharePoint.
            Language = uint.TryParse(lcid, out language) ? language : 1033;
            properties = new SPPropertyBag(this);
            lists = new SPListCollection(this);
            contentTypes = new SPContentTypeCollection(this);
            features = new SPFeatureCollection(this);
            lists.AddCatalog("Web Part Gallery", "_catalogs/wp", SPListTemplateType.WebPartCatalog);
        }

        public Guid ID { get; private set; }

        public string Title { get; set; }

        public string Description { get; set; }

        public string Name
        {
            get { return ServerRelativeUrl.Substring(ServerRelativeUrl.LastIndexOf('/') + 1); }
        }

        public DateTime Created { get; private set; }

        public SPSite Site { get; private set; }

        public SPWeb ParentWeb { get; private set; }

        public bool IsRootWeb
        {
            get { return ParentWeb == null; }
        }

        public string ServerRelativeUrl { get; private set; }

        public string Url
        {
            get
            {
                Uri site = new Uri(Site.Url);
                return (site.GetLeftPart(UriPartial.Authority) + ServerRelativeUrl).TrimEnd('/');
            }
        }

        /// <summary>
        /// Always true in this stub, unlike SharePoint, where it is false for a web that is not
        /// there.
        /// </summary>
        public bool Exists
        {
            get { return true; }
        }

        public bool AllowUnsafeUpdates { get; set; }

        public uint Language { get; set; }

        public CultureInfo Locale
        {
            get { return new CultureInfo((int)Language); }
        }

        public SPWebCollection Webs
        {
            get { return new SPWebCollection(subWebs, this); }
        }

        internal List<SPWeb> SubWebs
        {
            get { return subWebs; }
        }

        public SPListCollection Lists
        {
            get { return lists; }
        }

        public SPPropertyBag Properties
        {
            get { return properties; }
        }

        public Hashtable AllProperties
        {
            get { return allProperties; }
        }

        public SPContentTypeCollection ContentTypes
        {
            get { return contentTypes; }
        }

        public SPWorkflowTemplateCollection WorkflowTemplates
        {
            get { return workflowTemplates; }
        }

        public SPFeatureCollection Features
        {
            get { return features; }
        }

        public SPFolder RootFolder
        {
            get { return new SPFolder(this, ServerRelativeUrl); }
        }

        public SPUser CurrentUser
        {
            get { return SPContext.CurrentUserFor(Site); }
        }

        public bool UserIsSiteAdmin
        {
            get
            {
                SPUser user = CurrentUser;
                return user != null && user.IsSiteAdmin;
            }
        }

        public SPUserCollection AllUsers
        {
            get { return Site.Users(null); }
        }

        public SPUserCollection SiteUsers
        {
            get { return Site.Users(null); }
        }

        public SPUserCollection SiteAdministrators
        {
            get { return Site.Users(u => u.IsSiteAdmin); }
        }

        public SPGroupCollection SiteGroups
        {
            get { return Site.Groups; }
        }

        public SPRoleDefinitionCollection RoleDefinitions
        {
            get { return Site.Roles; }
        }

        public SPUser EnsureUser(string loginName)
        {
            return Site.EnsureUser(loginName, null, null);
        }

        public void SetProperty(object key, object value)
        {
            allProperties[key.ToString()] = value;
            properties.Refresh();
        }

        public object GetProperty(object key)
        {
            return allProperties[key.ToString()];
        }

        public void DeleteProperty(object key)
        {
            allProperties.Remove(key.ToString());
            properties.Refresh();
        }

        public void Update()
        {
            properties.Update();
        }

        public bool DoesUserHavePermissions(SPBasePermissions permissions)
        {
            return SPPermissionCheck.Has(CurrentUser, permissions);
        }

        /// <summary>Whether the user of this login, a user of the site, has the rights.</summary>
        public bool DoesUserHavePermissions(string loginName, SPBasePermissions permissions)
        {
            return SPPermissionCheck.Has(SiteUsers.Contains(loginName) ? SiteUsers[loginName] : null, permissions);
        }

        public void CheckPermissions(SPBasePermissions permissions)
        {
            SPPermissionCheck.Check(CurrentUser, permissions);
        }

        /// <summary>The file at a URL that is absolute, server-relative or relative to this web.</summary>
        public SPFile GetFile(string url)
        {
            return new SPFile(this, SPUrl.ServerRelative(this, url));
        }

        public SPFolder GetFolder(string url)
        {
            return new SPFolder(this, SPUrl.ServerRelative(this, url));
        }

        public SPList GetList(string url)
        {
            string path = SPUrl.ServerRelative(this, url);
            SPList list = lists.Cast<SPList>().FirstOrDefault(l => SPUrl.IsUnder(path, l.RootFolder.ServerRelativeUrl));
            if (list == null)
                throw new FileNotFoundException(string.Format("The list at {0} could not be found.", url));
            return list;
        }

        /// <summary>The list that holds a page (a view or form) at the URL.</summary>
        public SPList GetListFromWebPartPageUrl(string pageUrl)
        {
            return GetList(pageUrl);
        }

        /// <summary>
        /// Runs the batch's methods (SetList, SetVar ID, SetVar Cmd) on this web's lists; the
        /// stand-in knows the Delete command. Gives the result of each method.
        /// </summary>
        public string ProcessBatchData(string batchXml)
        {
            System.Text.StringBuilder results = new System.Text.StringBuilder("<Results>");
            foreach (System.Xml.Linq.XElement method in System.Xml.Linq.XDocument.Parse(batchXml).Root.Elements("Method"))
            {
                Func<string, string> setVar = name => method.Elements("SetVar").Where(v => (string)v.Attribute("Name") == name).Select(v => v.Value.Trim()).FirstOrDefault();
                string id = setVar("ID");
                int code = 0;
                // Any command other than Delete leaves the lists unchanged and is reported with
                // Code -1, whereas SharePoint also runs batch commands that add or change items.
                if (setVar("Cmd") == "Delete")
                    Lists[new Guid(method.Element("SetList").Value.Trim())].GetItemById(int.Parse(id, CultureInfo.InvariantCulture)).Delete();
                else
                    code = -1;
                results.AppendFormat("<Result ID=\"{0}\" Code=\"{1}\"></Result>", id, code);
            }
            return results.Append("</Results>").ToString();
        }

        /// <summary>The text (UTF-8) of the file at the URL.</summary>
        public string GetFileAsString(string url)
        {
            return System.Text.Encoding.UTF8.GetString(GetFile(url).OpenBinary());
        }

        public SPList GetCatalog(SPListTemplateType typeCatalog)
        {
            SPList catalog = lists.Cast<SPList>().FirstOrDefault(l => l.BaseTemplate == typeCatalog);
            if (catalog == null)
                throw new SPException(string.Format("This web has no {0} catalog.", typeCatalog));
            return catalog;
        }

        public WebPartPages.SPLimitedWebPartManager GetLimitedWebPartManager(string pageUrl, System.Web.UI.WebControls.WebParts.PersonalizationScope scope)
        {
            return new WebPartPages.SPLimitedWebPartManager(this, SPUrl.ServerRelative(this, pageUrl), scope);
        }

        /// <summary>
        /// Does nothing in this stub, unlike SharePoint, where disposing an SPWeb frees the
        /// resources it holds.
        /// </summary>
        public void Dispose()
        {
        }

        public void Close()
        {
        }

        public override string ToString()
        {
            return Title;
        }
    }

    public class SPWebCollection : IEnumerable
    {
        private readonly List<SPWeb> webs;
        private readonly SPWeb parent;

        internal SPWebCollection(List<SPWeb> webs, SPWeb parent)
        {
            this.webs = webs;
            this.parent = parent;
        }

        public int Count
        {
            get { return webs.Count; }
        }

        public SPWeb this[int index]
        {
            get { return webs[index]; }
        }

        public SPWeb this[Guid id]
        {
            get { return webs.Find(w => w.ID == id); }
        }

        /// <summary>The web by its name (last URL segment).</summary>
        public SPWeb this[string name]
        {
            get { return webs.Find(w => string.Equals(w.Name, name, StringComparison.OrdinalIgnoreCase)); }
        }

        /// <summary>Adds a sub-web under the parent web at parent URL + "/" + name.</summary>
        public SPWeb Add(string name, string title, string description, uint language, string template, bool useUniquePermissions, bool convertIfThere)
        {
            if (parent == null)
                throw new InvalidOperationException("Webs can only be added to the collection of a web.");
            if (this[name] != null)
                throw new SPException(string.Format("A web named {0} already exists.", name));
            SPWeb web = new SPWeb(parent.Site, parent, SPUrl.Combine(parent.ServerRelativeUrl, name), title);
            web.Description = description;
            if (language != 0)
                web.Language = language;
            webs.Add(web);
            return web;
        }

        public SPWeb Add(string name)
        {
            return Add(name, name, string.Empty, 0, null, false, false);
        }

        public IEnumerator GetEnumerator()
        {
            return webs.GetEnumerator();
        }
    }

    /// <summary>The string property bag of a web; Update() writes it into the web's AllProperties.</summary>
    public class SPPropertyBag : StringDictionary
    {
        private readonly SPWeb web;

        internal SPPropertyBag(SPWeb web)
        {
            this.web = web;
        }

        public void Update()
        {
            foreach (DictionaryEntry entry in this)
                web.AllProperties[(string)entry.Key] = entry.Value;
        }

        // Takes in what SetProperty/DeleteProperty changed.
        internal void Refresh()
        {
            Clear();
            foreach (DictionaryEntry entry in web.AllProperties)
                if (entry.Value == null || entry.Value is string)
                    this[(string)entry.Key] = (string)entry.Value;
        }
    }

    // URL helpers of the stand-in.
    internal static class SPUrl
    {
        // The unescaped path of an absolute or server-relative URL, without query and trailing slash.
        internal static string PathOf(string url)
        {
            string path = url;
            if (url.Contains("://"))
                path = new Uri(url).AbsolutePath;
            int cut = path.IndexOfAny(new[] { '?', '#' });
            if (cut >= 0)
                path = path.Substring(0, cut);
            path = Uri.UnescapeDataString(path).TrimEnd('/');
            return path.Length == 0 ? "/" : path;
        }

        internal static string ServerRelative(SPWeb web, string url)
        {
            if (url.Contains("://") || url.StartsWith("/"))
                return PathOf(url);
            return PathOf(Combine(web.ServerRelativeUrl, url));
        }

        internal static string Combine(string left, string right)
        {
            return left.TrimEnd('/') + "/" + right.TrimStart('/');
        }

        internal static bool IsUnder(string path, string root)
        {
            root = root.TrimEnd('/');
            return root.Length == 0
                || string.Equals(path.TrimEnd('/'), root, StringComparison.OrdinalIgnoreCase)
                || path.StartsWith(root + "/", StringComparison.OrdinalIgnoreCase);
        }
    }
}
