// Stand-in for the SharePoint host: part of the SharePoint stand-in, not the real product.
// Web service, web applications (one content, one administration) and their web.config changes.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Web;
using System.Xml;

namespace Microsoft.SharePoint.Administration
{
    public class SPWebService : SPService
    {
        private static SPWebService contentService;
        private static SPWebService administrationService;

        private readonly List<SPWebApplication> webApplications = new List<SPWebApplication>();

        private SPWebService(string name, SPFarm farm)
            : base(name, farm, SPFarm.StableId("service:" + name))
        {
        }

        public static SPWebService ContentService
        {
            get { return SPFarm.Local == null ? null : contentService; }
        }

        public static SPWebService AdministrationService
        {
            get { return SPFarm.Local == null ? null : administrationService; }
        }

        public SPWebApplicationCollection WebApplications
        {
            get { return new SPWebApplicationCollection(webApplications); }
        }

        // Called once by SPFarm.Local: the content web application with its one site collection,
        // and the administration web application.
        internal static void CreateServices(SPFarm farm)
        {
            contentService = new SPWebService("WSS_Web", farm);
            contentService.Update();
            administrationService = new SPWebService("WSS_Administration", farm);
            administrationService.Update();

            string siteUrl = Environment.GetEnvironmentVariable("WELTETIA_SITE_URL");
            if (string.IsNullOrEmpty(siteUrl))
                siteUrl = "http://localhost:8080";
            SPWebApplication content = new SPWebApplication("SharePoint - Weltetia", contentService, new Uri(siteUrl));
            content.Update();
            contentService.webApplications.Add(content);
            content.AddSite(new SPSite(content, siteUrl));

            string adminUrl = Environment.GetEnvironmentVariable("WELTETIA_ADMIN_URL");
            if (string.IsNullOrEmpty(adminUrl))
                adminUrl = siteUrl.TrimEnd('/') + "/_admin";
            SPAdministrationWebApplication admin = new SPAdministrationWebApplication(administrationService, new Uri(adminUrl));
            admin.Update();
            administrationService.webApplications.Add(admin);
        }

        /// <summary>Writes the web.config modifications of every web application of this service.</summary>
        public void ApplyWebConfigModifications()
        {
            // This stub writes each web application's modifications straight into one local
            // web.config file, at once and in this process, unlike SharePoint, which applies them
            // to the web.config files of the farm's servers through a timer job.
            foreach (SPWebApplication webApplication in webApplications)
                webApplication.ApplyWebConfigModifications();
        }
    }

    public class SPWebApplicationCollection : IEnumerable<SPWebApplication>
    {
        private readonly List<SPWebApplication> items;

        internal SPWebApplicationCollection(List<SPWebApplication> items)
        {
            this.items = items;
        }

        public int Count
        {
            get { return items.Count; }
        }

        public SPWebApplication this[Guid id]
        {
            get { return items.Find(w => w.Id == id); }
        }

        public SPWebApplication this[string name]
        {
            get { return items.Find(w => string.Equals(w.Name, name, StringComparison.OrdinalIgnoreCase)); }
        }

        public IEnumerator<SPWebApplication> GetEnumerator()
        {
            return items.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public enum SPUrlZone
    {
        Default,
        Intranet,
        Internet,
        Custom,
        Extranet
    }

    public class SPAlternateUrl
    {
        public SPAlternateUrl(Uri uri, SPUrlZone zone)
        {
            Uri = uri;
            UrlZone = zone;
        }

        public Uri Uri { get; private set; }

        public SPUrlZone UrlZone { get; private set; }

        public string IncomingUrl
        {
            get { return Uri.ToString().TrimEnd('/'); }
        }
    }

    public class SPWebApplication : SPPersistedObject
    {
        private readonly List<SPSite> sites = new List<SPSite>();
        private readonly List<SPAlternateUrl> alternateUrls = new List<SPAlternateUrl>();
        private readonly Collection<SPWebConfigModification> webConfigModifications = new Collection<SPWebConfigModification>();
        // What ApplyWebConfigModifications last wrote, so that removed entries come out again.
        private List<SPWebConfigModification> applied = new List<SPWebConfigModification>();
        private readonly Hashtable properties = new Hashtable();
        private readonly SPWebService webService;

        internal SPWebApplication(string name, SPWebService webService, Uri url)
            : base(name, webService, SPFarm.StableId("webapp:" + url))
        {
            this.webService = webService;
            alternateUrls.Add(new SPAlternateUrl(url, SPUrlZone.Default));
        }

        public SPWebService WebService
        {
            get { return webService; }
        }

        public override string DisplayName
        {
            get { return Name; }
        }

        public SPSiteCollection Sites
        {
            get { return new SPSiteCollection(sites); }
        }

        public IEnumerable<SPAlternateUrl> AlternateUrls
        {
            get { return alternateUrls; }
        }

        public Collection<SPWebConfigModification> WebConfigModifications
        {
            get { return webConfigModifications; }
        }

        public Hashtable Properties
        {
            get { return properties; }
        }

        public bool UseClaimsAuthentication { get; set; }

        /// <summary>
        /// The web.config file that ApplyWebConfigModifications writes: set by the host, else the
        /// WELTETIA_WEBCONFIG environment variable, else the running ASP.NET application's web.config.
        /// </summary>
        public string WebConfigPath { get; set; }

        public Uri GetResponseUri(SPUrlZone zone)
        {
            SPAlternateUrl url = alternateUrls.FirstOrDefault(u => u.UrlZone == zone) ?? alternateUrls[0];
            return url.Uri;
        }

        internal void AddSite(SPSite site)
        {
            sites.Add(site);
        }

        internal void ApplyWebConfigModifications()
        {
            string path = WebConfigPath;
            if (string.IsNullOrEmpty(path))
                path = Environment.GetEnvironmentVariable("WELTETIA_WEBCONFIG");
            if (string.IsNullOrEmpty(path) && HttpRuntime.AppDomainAppPath != null)
                path = Path.Combine(HttpRuntime.AppDomainAppPath, "web.config");
            List<SPWebConfigModification> current = webConfigModifications.OrderBy(m => m.Sequence).ToList();
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                Console.Error.WriteLine("SharePoint stand-in: no web.config to apply {0} modification(s) of {1} to.", current.Count, Name);
                applied = current.Select(m => m.Clone()).ToList();
                return;
            }

            XmlDocument doc = new XmlDocument();
            doc.PreserveWhitespace = true;
            doc.Load(path);
            string before = doc.OuterXml;
            foreach (SPWebConfigModification old in applied)
                if (!current.Any(m => m.SameAs(old)))
                    old.RemoveFrom(doc);
            foreach (SPWebConfigModification modification in current)
                modification.ApplyTo(doc);
            if (doc.OuterXml != before)
                doc.Save(path);
            applied = current.Select(m => m.Clone()).ToList();
        }
    }

    public class SPAdministrationWebApplication : SPWebApplication
    {
        internal SPAdministrationWebApplication(SPWebService service, Uri url)
            : base("SharePoint Central Administration v4", service, url)
        {
        }

        public static SPAdministrationWebApplication Local
        {
            get { return (SPAdministrationWebApplication)SPWebService.AdministrationService.WebApplications.First(); }
        }
    }

    public class SPWebConfigModification
    {
        public enum SPWebConfigModificationType
        {
            EnsureChildNode,
            EnsureAttribute,
            EnsureSection
        }

        public SPWebConfigModification()
        {
        }

        public SPWebConfigModification(string name, string path)
        {
            Name = name;
            Path = path;
        }

        /// <summary>XPath of the node under Path (child node), the attribute name, or the section element name.</summary>
        public string Name { get; set; }

        /// <summary>XPath of the parent element.</summary>
        public string Path { get; set; }

        public string Value { get; set; }

        public string Owner { get; set; }

        public uint Sequence { get; set; }

        public SPWebConfigModificationType Type { get; set; }

        internal SPWebConfigModification Clone()
        {
            return (SPWebConfigModification)MemberwiseClone();
        }

        internal bool SameAs(SPWebConfigModification other)
        {
            return Name == other.Name && Path == other.Path && Type == other.Type && Owner == other.Owner;
        }

        internal void ApplyTo(XmlDocument doc)
        {
            XmlElement parent = EnsurePath(doc, Path);
            switch (Type)
            {
                case SPWebConfigModificationType.EnsureAttribute:
                    parent.SetAttribute(Name, Value);
                    break;
                case SPWebConfigModificationType.EnsureSection:
                    if (parent.SelectSingleNode(Name) == null)
                        parent.AppendChild(Fragment(doc));
                    break;
                default:
                    XmlNode existing = parent.SelectSingleNode(Name);
                    XmlNode node = Fragment(doc);
                    if (existing == null)
                        parent.AppendChild(node);
                    else if (existing.OuterXml != node.OuterXml)
                        parent.ReplaceChild(node, existing);
                    break;
            }
        }

        internal void RemoveFrom(XmlDocument doc)
        {
            XmlElement parent = doc.SelectSingleNode(Path) as XmlElement;
            if (parent == null)
                return;
            if (Type == SPWebConfigModificationType.EnsureAttribute)
                parent.RemoveAttribute(Name);
            else if (Type == SPWebConfigModificationType.EnsureChildNode)
                foreach (XmlNode node in parent.SelectNodes(Name).Cast<XmlNode>().ToList())
                    parent.RemoveChild(node);
        }

        private XmlNode Fragment(XmlDocument doc)
        {
            XmlDocumentFragment fragment = doc.CreateDocumentFragment();
            fragment.InnerXml = Value;
            return fragment.FirstChild;
        }

        // Finds the element at a path of plain element names, adding the missing ones
        // (configSections always as the first child of configuration).
        private static XmlElement EnsurePath(XmlDocument doc, string path)
        {
            XmlElement found = doc.SelectSingleNode(path) as XmlElement;
            if (found != null)
                return found;
            XmlNode current = doc;
            foreach (string step in path.Split('/'))
            {
                XmlElement next = current.SelectSingleNode(step) as XmlElement;
                if (next == null)
                {
                    if (step.IndexOfAny(new[] { '[', '@', '*' }) >= 0)
                        throw new SPException(string.Format("The web.config path \"{0}\" does not exist.", path));
                    next = doc.CreateElement(step);
                    if (step == "configSections" && current.FirstChild != null)
                        current.InsertBefore(next, current.FirstChild);
                    else
                        current.AppendChild(next);
                }
                current = next;
            }
            return (XmlElement)current;
        }
    }
}
