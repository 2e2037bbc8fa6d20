/*
 * Loads the seed site file into the SharePoint stand-in: user profiles, lists (generic lists or libraries) with
 * their fields, items, folders and files, list views, sub webs, BDC entities, and web part pages
 * with their web parts, the parts' properties and the connections between them.
 */
using System;
using System.Data;
using System.IO;
using System.Reflection;
using System.Web.UI.WebControls.WebParts;
using Microsoft.Office.Server.UserProfiles;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.BusinessData.SharedService;
using Microsoft.SharePoint.WebPartPages;
using WebPart = System.Web.UI.WebControls.WebParts.WebPart;
using Newtonsoft.Json.Linq;

namespace Weltetia.Host
{
    /// <summary>
    /// Reads a JSON seed file and builds its content in the given web in a fixed order: profiles,
    /// lists with their items and files, views, sub webs, BDC entities, then web part pages. The
    /// order matters because views name their list by title and list view parts look up a list and
    /// view, so both must exist before pages are added. Profiles, lists and pages that already
    /// exist are left untouched, so a repeated load does not add them again; views, sub webs and
    /// BDC entities are added on every call. A missing top-level section counts as empty.
    /// </summary>
    public static class HostSeed
    {
        public static void Load(string path, SPWeb web)
        {
            JObject seed = JObject.Parse(File.ReadAllText(path));
            foreach (JProperty user in seed["profiles"] ?? new JObject())
            {
                AddProfile(web, user);
            }
            foreach (JObject list in seed["lists"] ?? new JArray())
            {
                // File paths inside a list's seed are resolved against the seed file's own folder.
                AddList(web, list, Path.GetDirectoryName(path));
            }
            foreach (JObject view in seed["views"] ?? new JArray())
            {
                // The seed holds only the inner CAML condition, which is wrapped in a Where
                // element here; the list must already exist under that title.
                web.Lists[(string)view["list"]].Views.Add((string)view["title"], view["fields"].Values<string>(), "<Where>" + (string)view["where"] + "</Where>", 30, false);
            }
            foreach (JObject subWeb in seed["webs"] ?? new JArray())
            {
                // Every sub web gets the same language and site template and an empty description.
                web.Webs.Add((string)subWeb["name"], (string)subWeb["title"], string.Empty, 1033, "STS#0", false, false);
            }
            foreach (JObject entity in seed["bdc"] ?? new JArray())
            {
                SPFarm.Local.Services.GetValue<BdcService>().GetDatabaseBackedMetadataCatalog(SPServiceContext.Current)
                    .AddEntity((string)entity["system"], (string)entity["namespace"], (string)entity["entity"], entity["rows"].ToObject<DataTable>());
            }
            foreach (JObject page in seed["pages"] ?? new JArray())
            {
                AddPage(web, page);
            }
        }

        // A user of the site with a profile: the property values by name.
        private static void AddProfile(SPWeb web, JProperty user)
        {
            UserProfileManager profiles = new UserProfileManager(SPServiceContext.GetContext(web.Site));
            // An existing profile is kept as it is; its properties are not overwritten.
            if (profiles.UserExists(user.Name))
            {
                return;
            }
            UserProfile profile = profiles.CreateUserProfile(web.EnsureUser(user.Name).LoginName);
            foreach (JProperty property in ((JObject)user.Value).Properties())
            {
                // Each value is stored as text under the profile property of the same name.
                profile[property.Name].Value = (string)property.Value;
            }
        }

        private static void AddList(SPWeb web, JObject seed, string folder)
        {
            string title = (string)seed["title"];
            if (web.Lists.TryGetList(title) != null)
            {
                return;
            }
            // The template is a SPListTemplateType name, GenericList when absent; an unknown name
            // makes Enum.Parse throw. Add returns the new list's id, which is used to fetch it.
            SPList list = web.Lists[web.Lists.Add(title, string.Empty, (SPListTemplateType)Enum.Parse(typeof(SPListTemplateType), (string)seed["template"] ?? "GenericList"))];
            foreach (JObject field in seed["fields"] ?? new JArray())
            {
                list.Fields.Add((string)field["name"], (SPFieldType)Enum.Parse(typeof(SPFieldType), (string)field["type"]), false);
            }
            // The list is updated before items are added so that the items can set the new fields.
            list.Update();
            foreach (JObject values in seed["items"] ?? new JArray())
            {
                SPListItem item = list.Items.Add();
                foreach (JProperty value in values.Properties())
                {
                    object raw = ((JValue)value.Value).Value;
                    // A user field is given as a login name and stored as a lookup value of the
                    // user's id and name, e.g. a user with id 7 gives text starting "7;#".
                    if (list.Fields.GetField(value.Name).Type == SPFieldType.User)
                    {
                        SPUser user = web.EnsureUser((string)raw);
                        raw = new SPFieldLookupValue(user.ID, user.Name).ToString();
                    }
                    item[value.Name] = raw;
                }
                item.Update();
            }
            // The list's own files go to its root folder; each entry under "folders" names a
            // folder below that root and brings its own "files".
            AddFiles(list.RootFolder, seed, folder);
            foreach (JObject subFolder in seed["folders"] ?? new JArray())
            {
                AddFiles(web.GetFolder(list.RootFolder.Url + "/" + (string)subFolder["name"]), subFolder, folder);
            }
        }

        // The files named under "files" (paths next to the seed file), each stored under its own name.
        private static void AddFiles(SPFolder target, JObject seed, string folder)
        {
            foreach (string file in (seed["files"] ?? new JArray()).Values<string>())
            {
                // Only the file name is kept, so "docs/a.pdf" is stored as "a.pdf" in the target
                // folder.
                target.Files.Add(Path.GetFileName(file), File.ReadAllBytes(Path.Combine(folder, file)));
            }
        }

        private static void AddPage(SPWeb web, JObject seed)
        {
            using (SPLimitedWebPartManager manager = web.GetLimitedWebPartManager((string)seed["url"], PersonalizationScope.Shared))
            {
                // A page that already has parts is skipped as a whole, connections included, so a
                // page is seeded only once.
                if (manager.WebParts.Count > 0)
                {
                    return;
                }
                foreach (JObject part in seed["webParts"])
                {
                    // The type name must resolve through Type.GetType; with throwOnError true an
                    // unknown type throws instead of giving null.
                    WebPart webPart = (WebPart)Activator.CreateInstance(Type.GetType((string)part["type"], true));
                    webPart.ID = (string)part["id"];
                    webPart.Title = (string)part["title"];
                    foreach (JProperty property in ((JObject)part["properties"] ?? new JObject()).Properties())
                    {
                        PropertyInfo info = webPart.GetType().GetProperty(property.Name);
                        // Each JSON value is converted to the CLR type of the public property with
                        // the same name.
                        info.SetValue(webPart, property.Value.ToObject(info.PropertyType), null);
                    }
                    ListViewWebPart listView = webPart as ListViewWebPart;
                    if (listView != null)
                    {
                        SPList list = web.Lists[(string)part["list"]];
                        SPView view = part["view"] == null ? list.DefaultView : list.Views[(string)part["view"]];
                        // Ids are kept in upper-case braced form, as ToString("B") gives them with
                        // braces.
                        listView.ListName = list.ID.ToString("B").ToUpperInvariant();
                        listView.ViewGuid = view.ID.ToString("B").ToUpperInvariant();
                        listView.ListViewXml = view.HtmlSchemaXml;
                    }
                    manager.AddWebPart(webPart, (string)part["zone"], 0);
                }
                foreach (JObject connection in seed["connections"] ?? new JArray())
                {
                    // Connection ids run c0, c1 and so on from the count before each add; provider
                    // and consumer refer to the part ids set above.
                    manager.SPWebPartConnections.Add(new SPWebPartConnection
                    {
                        ID = "c" + manager.SPWebPartConnections.Count,
                        ProviderID = (string)connection["provider"],
                        ProviderConnectionPointID = (string)connection["providerPoint"],
                        ConsumerID = (string)connection["consumer"],
                        ConsumerConnectionPointID = (string)connection["consumerPoint"]
                    });
                }
            }
        }
    }
}
