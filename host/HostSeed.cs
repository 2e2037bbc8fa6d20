/*
 * Loads the seed site file into the SharePoint stand-in: user profiles, lists with their fields
 * and items (a person by login), and web part pages with their web parts.
 */
using System;
using System.IO;
using System.Web.UI.WebControls.WebParts;
using Microsoft.Office.Server.UserProfiles;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebPartPages;
using WebPart = System.Web.UI.WebControls.WebParts.WebPart;
using Newtonsoft.Json.Linq;

namespace Weltetia.Host
{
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
                AddList(web, list);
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
            if (profiles.UserExists(user.Name))
            {
                return;
            }
            UserProfile profile = profiles.CreateUserProfile(web.EnsureUser(user.Name).LoginName);
            foreach (JProperty property in ((JObject)user.Value).Properties())
            {
                profile[property.Name].Value = (string)property.Value;
            }
        }

        private static void AddList(SPWeb web, JObject seed)
        {
            string title = (string)seed["title"];
            if (web.Lists.TryGetList(title) != null)
            {
                return;
            }
            SPList list = web.Lists[web.Lists.Add(title, string.Empty, SPListTemplateType.GenericList)];
            foreach (JObject field in seed["fields"])
            {
                list.Fields.Add((string)field["name"], (SPFieldType)Enum.Parse(typeof(SPFieldType), (string)field["type"]), false);
            }
            list.Update();
            foreach (JObject values in seed["items"])
            {
                SPListItem item = list.Items.Add();
                foreach (JProperty value in values.Properties())
                {
                    object raw = ((JValue)value.Value).Value;
                    if (list.Fields.GetField(value.Name).Type == SPFieldType.User)
                    {
                        SPUser user = web.EnsureUser((string)raw);
                        raw = new SPFieldLookupValue(user.ID, user.Name).ToString();
                    }
                    item[value.Name] = raw;
                }
                item.Update();
            }
        }

        private static void AddPage(SPWeb web, JObject seed)
        {
            using (SPLimitedWebPartManager manager = web.GetLimitedWebPartManager((string)seed["url"], PersonalizationScope.Shared))
            {
                if (manager.WebParts.Count > 0)
                {
                    return;
                }
                foreach (JObject part in seed["webParts"])
                {
                    WebPart webPart = (WebPart)Activator.CreateInstance(Type.GetType((string)part["type"], true));
                    webPart.ID = (string)part["id"];
                    webPart.Title = (string)part["title"];
                    manager.AddWebPart(webPart, (string)part["zone"], 0);
                }
            }
        }
    }
}
