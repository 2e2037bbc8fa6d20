// Stand-in for the SharePoint host: part of the SharePoint stand-in, not the real product.
// The web parts of a page, by page URL, kept in memory: each part's type and personalizable
// properties. A manager hands out fresh instances, so a page rendered later shows them.
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using System.Web.UI.WebControls.WebParts;

namespace Microsoft.SharePoint.WebPartPages
{
    /// <summary>
    /// Keeps each page's web parts in static, process-wide dictionaries keyed by site ID and page
    /// URL, rather than in the content database as SharePoint does, so every part and connection is
    /// lost when the process ends. A manager builds fresh instances from those records when it is
    /// made. AddWebPart, SaveChanges and DeleteWebPart write the part's type, zone, place and kept
    /// property values back to the records. Changes made to one manager's instances reach a newer
    /// manager only through SaveChanges.
    /// </summary>
    public class SPLimitedWebPartManager : IDisposable
    {
        // What is kept of one part.
        private class StoredPart
        {
            public string ID;
            public Type Type;
            public string ZoneID;
            public int ZoneIndex;
            public Dictionary<string, object> Properties;
        }

        // Properties kept for every part, beside those marked [Personalizable].
        private static readonly string[] CommonProperties = { "Title", "Description", "Height", "Width", "ChromeType", "ChromeState", "Hidden", "AllowClose", "AllowEdit", "AllowHide", "AllowMinimize", "ExportMode" };
        /// <summary>
        /// Shared by every manager in the process and guarded by locking on it, which also guards
        /// Connections. Keys ignore case and a trailing slash, so "/Pages/a.aspx/" and
        /// "/pages/A.aspx" name one page.
        /// </summary>
        private static readonly Dictionary<string, List<StoredPart>> Pages = new Dictionary<string, List<StoredPart>>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, List<SPWebPartConnection>> Connections = new Dictionary<string, List<SPWebPartConnection>>(StringComparer.OrdinalIgnoreCase);

        private readonly string pageKey;
        private readonly List<System.Web.UI.WebControls.WebParts.WebPart> parts;

        internal SPLimitedWebPartManager(SPWeb web, string serverRelativePageUrl, PersonalizationScope scope)
        {
            Web = web;
            ServerRelativeUrl = serverRelativePageUrl;
            Scope = scope;
            pageKey = Key(web, serverRelativePageUrl);
            lock (Pages)
            {
                List<StoredPart> stored;
                parts = Pages.TryGetValue(pageKey, out stored) ? stored.OrderBy(p => p.ZoneID, StringComparer.OrdinalIgnoreCase).ThenBy(p => p.ZoneIndex).Select(Create).ToList() : new List<System.Web.UI.WebControls.WebParts.WebPart>();
            }
        }

        public SPWeb Web { get; private set; }

        public string ServerRelativeUrl { get; private set; }

        public PersonalizationScope Scope { get; private set; }

        /// <summary>The page's parts, in zone order.</summary>
        public SPLimitedWebPartCollection WebParts
        {
            get { return new SPLimitedWebPartCollection(parts); }
        }

        /// <summary>The connections between the page's parts.</summary>
        public SPWebPartConnectionCollection SPWebPartConnections
        {
            get
            {
                lock (Pages)
                {
                    List<SPWebPartConnection> connections;
                    if (!Connections.TryGetValue(pageKey, out connections))
                        Connections[pageKey] = connections = new List<SPWebPartConnection>();
                    return new SPWebPartConnectionCollection(connections);
                }
            }
        }

        /// <summary>Puts the part on the page and keeps it.</summary>
        public void AddWebPart(System.Web.UI.WebControls.WebParts.WebPart webPart, string zoneId, int zoneIndex)
        {
            if (webPart == null)
                throw new ArgumentNullException("webPart");
            if (string.IsNullOrEmpty(webPart.ID))
                webPart.ID = "g_" + Guid.NewGuid().ToString().Replace('-', '_');
            if (parts.Any(p => string.Equals(p.ID, webPart.ID, StringComparison.OrdinalIgnoreCase)))
                throw new ArgumentException(string.Format("A web part with the id {0} is already on the page.", webPart.ID));
            WebPart spPart = webPart as WebPart;
            if (spPart != null)
            {
                spPart.ZoneID = zoneId;
                spPart.PartOrder = zoneIndex;
            }
            lock (Pages)
            {
                List<StoredPart> stored;
                if (!Pages.TryGetValue(pageKey, out stored))
                    Pages[pageKey] = stored = new List<StoredPart>();
                stored.Add(new StoredPart { ID = webPart.ID, Type = webPart.GetType(), ZoneID = zoneId, ZoneIndex = zoneIndex, Properties = Read(webPart) });
            }
            parts.Add(webPart);
        }

        /// <summary>Keeps the part's current property values.</summary>
        public void SaveChanges(System.Web.UI.WebControls.WebParts.WebPart webPart)
        {
            if (webPart == null)
                throw new ArgumentNullException("webPart");
            lock (Pages)
            {
                StoredPart stored = Find(webPart.ID);
                if (stored == null)
                    throw new ArgumentException(string.Format("The web part {0} is not on the page {1}.", webPart.ID, ServerRelativeUrl));
                stored.Properties = Read(webPart);
                WebPart spPart = webPart as WebPart;
                if (spPart != null && spPart.ZoneID != null)
                {
                    stored.ZoneID = spPart.ZoneID;
                    stored.ZoneIndex = spPart.PartOrder;
                }
            }
        }

        public void DeleteWebPart(System.Web.UI.WebControls.WebParts.WebPart webPart)
        {
            if (webPart == null)
                throw new ArgumentNullException("webPart");
            lock (Pages)
            {
                StoredPart stored = Find(webPart.ID);
                if (stored == null)
                    throw new ArgumentException(string.Format("The web part {0} is not on the page {1}.", webPart.ID, ServerRelativeUrl));
                Pages[pageKey].Remove(stored);
            }
            parts.RemoveAll(p => string.Equals(p.ID, webPart.ID, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>Writes the part's .webpart file: its type and kept properties.</summary>
        public void ExportWebPart(System.Web.UI.WebControls.WebParts.WebPart webPart, System.Xml.XmlWriter writer)
        {
            const string ns = "http://schemas.microsoft.com/WebPart/v3";
            writer.WriteStartElement("webParts");
            writer.WriteStartElement("webPart", ns);
            writer.WriteStartElement("metaData", ns);
            writer.WriteStartElement("type", ns);
            writer.WriteAttributeString("name", webPart.GetType().AssemblyQualifiedName);
            writer.WriteEndElement();
            writer.WriteEndElement();
            writer.WriteStartElement("data", ns);
            writer.WriteStartElement("properties", ns);
            foreach (KeyValuePair<string, object> value in Read(webPart))
            {
                writer.WriteStartElement("property", ns);
                writer.WriteAttributeString("name", value.Key);
                writer.WriteString(value.Value == null ? string.Empty : TypeDescriptor.GetConverter(value.Value).ConvertToInvariantString(value.Value));
                writer.WriteEndElement();
            }
            writer.WriteEndElement();
            writer.WriteEndElement();
            writer.WriteEndElement();
            writer.WriteEndElement();
        }

        /// <summary>A new part from a .webpart file (not yet on the page); null with the error when it can't be made.</summary>
        public System.Web.UI.WebControls.WebParts.WebPart ImportWebPart(System.Xml.XmlReader reader, out string errorMessage)
        {
            errorMessage = null;
            try
            {
                XElement root = XElement.Load(reader);
                Type type = Type.GetType(root.Descendants().First(e => e.Name.LocalName == "type").Attribute("name").Value, true);
                System.Web.UI.WebControls.WebParts.WebPart part = (System.Web.UI.WebControls.WebParts.WebPart)Activator.CreateInstance(type);
                foreach (XElement value in root.Descendants().Where(e => e.Name.LocalName == "property"))
                {
                    PropertyInfo property = Property(type, (string)value.Attribute("name"));
                    if (property != null)
                        property.SetValue(part, TypeDescriptor.GetConverter(property.PropertyType).ConvertFromInvariantString(value.Value), null);
                }
                return part;
            }
            catch (Exception e)
            {
                errorMessage = e.Message;
                return null;
            }
        }

        public void Dispose()
        {
        }

        internal static bool HasPage(SPWeb web, string serverRelativePageUrl)
        {
            lock (Pages)
            {
                List<StoredPart> stored;
                return Pages.TryGetValue(Key(web, serverRelativePageUrl), out stored) && stored.Count > 0;
            }
        }

        private static string Key(SPWeb web, string serverRelativePageUrl)
        {
            return web.Site.ID + "|" + serverRelativePageUrl.TrimEnd('/');
        }

        private StoredPart Find(string id)
        {
            List<StoredPart> stored;
            return Pages.TryGetValue(pageKey, out stored) ? stored.Find(p => string.Equals(p.ID, id, StringComparison.OrdinalIgnoreCase)) : null;
        }

        private static System.Web.UI.WebControls.WebParts.WebPart Create(StoredPart stored)
        {
            System.Web.UI.WebControls.WebParts.WebPart part = (System.Web.UI.WebControls.WebParts.WebPart)Activator.CreateInstance(stored.Type);
            part.ID = stored.ID;
            foreach (KeyValuePair<string, object> value in stored.Properties)
            {
                PropertyInfo property = Property(stored.Type, value.Key);
                if (property != null)
                    property.SetValue(part, value.Value, null);
            }
            WebPart spPart = part as WebPart;
            if (spPart != null)
            {
                spPart.ZoneID = stored.ZoneID;
                spPart.PartOrder = stored.ZoneIndex;
            }
            return part;
        }

        private static Dictionary<string, object> Read(System.Web.UI.WebControls.WebParts.WebPart part)
        {
            Dictionary<string, object> values = new Dictionary<string, object>();
            foreach (PropertyInfo property in KeptProperties(part.GetType()))
                values[property.Name] = property.GetValue(part, null);
            return values;
        }

        // The most derived read/write property of each name that is personalizable or common.
        private static IEnumerable<PropertyInfo> KeptProperties(Type type)
        {
            HashSet<string> seen = new HashSet<string>();
            for (Type current = type; current != null && current != typeof(object); current = current.BaseType)
            {
                foreach (PropertyInfo property in current.GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly))
                {
                    if (!seen.Add(property.Name) || !property.CanRead || !property.CanWrite || property.GetIndexParameters().Length > 0)
                        continue;
                    PersonalizableAttribute personalizable = (PersonalizableAttribute)Attribute.GetCustomAttribute(property, typeof(PersonalizableAttribute), true);
                    if ((personalizable != null && personalizable.IsPersonalizable) || CommonProperties.Contains(property.Name))
                        yield return property;
                }
            }
        }

        private static PropertyInfo Property(Type type, string name)
        {
            return KeptProperties(type).FirstOrDefault(p => p.Name == name);
        }
    }

    public class SPLimitedWebPartCollection : IEnumerable
    {
        private readonly List<System.Web.UI.WebControls.WebParts.WebPart> parts;

        internal SPLimitedWebPartCollection(List<System.Web.UI.WebControls.WebParts.WebPart> parts)
        {
            this.parts = parts;
        }

        public int Count
        {
            get { return parts.Count; }
        }

        public System.Web.UI.WebControls.WebParts.WebPart this[int index]
        {
            get { return parts[index]; }
        }

        /// <summary>The part with this ID (or storage key); null when the page has none.</summary>
        public System.Web.UI.WebControls.WebParts.WebPart this[string id]
        {
            get { return parts.Find(p => string.Equals(p.ID, id, StringComparison.OrdinalIgnoreCase)); }
        }

        public System.Web.UI.WebControls.WebParts.WebPart this[Guid storageKey]
        {
            get { return this["g_" + storageKey.ToString().Replace('-', '_')]; }
        }

        public IEnumerator GetEnumerator()
        {
            return parts.GetEnumerator();
        }
    }
}
