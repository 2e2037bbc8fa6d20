/*
 * Log provider that writes each log entry as an item in a SharePoint list. Initialize must run
 * first: it takes the web URL from configuration or from the root web of the current context, then
 * picks the list name and creates that list, with its columns and view, if it does not exist. Both
 * Log overloads then open the web with elevated privileges, turn on unsafe updates for a moment,
 * and add one item stamped with the date, the type and the URL of the current web. They then
 * restore the old setting. If the list no longer exists, the entry is dropped without an error.
 */
using System;
using System.Collections.Specialized;

using Dev.Core.Logs;
using Dev.Core.Logs.Providers;
using Dev.Core.Utils.Extensions;

using Dev.SharePoint.Utils.Extensions;
using Microsoft.SharePoint;

namespace Dev.SharePoint.Logs.Providers
{
    public class ListLogProvider : BaseLogProvider
    {
        #region Const

        private const string WebUrlPropertyName = "webUrl";
        private const string ListNamePropertyName = "listName";

        #endregion

        #region Fields

        private string webUrl;
        private string listName;

        #endregion

        #region Properties

        public string WebUrl
        {
            get { return webUrl; }
            set { webUrl = value; }
        }

        public string ListName
        {
            get { return listName; }
            set { listName = value; }
        }

        #endregion

        #region Methods

        /// <summary>
        /// SetWeb must run before SetList, because SetList opens the site at WebUrl.
        /// </summary>
        public override void Initialize(string name, NameValueCollection config)
        {
            base.Initialize(name, config);

            SetWeb(config);
            SetList(config);
        }

        public override void Log(LogType type, Exception exception)
        {
            // Runs under the application pool account instead of the current user, so the user's
            // rights on the log list do not decide whether the entry is written.
            SPSecurity.RunWithElevatedPrivileges(() =>
            {
                using (SPSite site = new SPSite(WebUrl))
                {
                    using (SPWeb web = site.OpenWeb())
                    {
                        // The old AllowUnsafeUpdates value is kept here and written back after the
                        // item is added.
                        bool oldAU = web.AllowUnsafeUpdates;
                        web.AllowUnsafeUpdates = true;

                        if (web.Lists.Contains(ListName))
                        {
                            SPListItem item = web.Lists[ListName].Items.Add();
                            item["Date"] = DateTime.Now;
                            // Title holds the exception message. The Exception column that SetList
                            // creates is not filled here.
                            item["Title"] = exception.Message;
                            item["Type"] = type.ToString();
                            item["Stack Trace"] = exception.StackTrace;
                            item["Request"] = FormatRequest();

                            // Only one level of inner exception is recorded. Deeper inner
                            // exceptions are not stored.
                            if (exception.InnerException != null)
                            {
                                item["Inner Exception"] = exception.InnerException.Message;
                                item["Inner Stack Trace"] = exception.InnerException.StackTrace;
                            }

                            item.Update();
                        }

                        web.AllowUnsafeUpdates = oldAU;
                    }
                }
            });
        }

        /// <summary>
        /// Writes a plain message entry, so the stack trace columns stay empty.
        /// </summary>
        public override void Log(LogType type, string message)
        {
            SPSecurity.RunWithElevatedPrivileges(() =>
            {
                using (SPSite site = new SPSite(WebUrl))
                {
                    using (SPWeb web = site.OpenWeb())
                    {
                        bool oldAU = web.AllowUnsafeUpdates;
                        web.AllowUnsafeUpdates = true;

                        if (web.Lists.Contains(ListName))
                        {
                            SPListItem item = web.Lists[ListName].Items.Add();
                            item["Date"] = DateTime.Now;
                            item["Type"] = type.ToString();
                            item["Title"] = message;
                            item["Request"] = FormatRequest();
                            item.Update();
                        }

                        web.AllowUnsafeUpdates = oldAU;
                    }
                }
            });
        }

        /// <summary>
        /// An empty or absent webUrl setting falls back to the root web of the current site
        /// collection. That needs a SharePoint request context; without one, Initialize throws.
        /// </summary>
        private void SetWeb(NameValueCollection config)
        {
            WebUrl = config.GetValueOrDefault(WebUrlPropertyName, string.Empty);
            if (string.IsNullOrEmpty(WebUrl))
            {
                if (SPContext.Current == null)
                {
                    throw new Exception("The configuration section for SharePoint list logger is not set correctly. The webUrl property is not set.");
                }
                WebUrl = SPContext.Current.Site.RootWeb.Url;
            }
        }

        private void SetList(NameValueCollection config)
        {
            // Uses DEV_LogList when the setting is absent.
            ListName = config.GetValueOrDefault(ListNamePropertyName, "DEV_LogList");
            SPSecurity.RunWithElevatedPrivileges(() =>
            {
                using (SPSite site = new SPSite(WebUrl))
                {
                    using (SPWeb web = site.OpenWeb())
                    {
                        // Setup runs only when the list is missing. An existing list is used as it
                        // is, even if its columns differ.
                        if (!web.Lists.Contains(ListName))
                        {
                            bool oldAU = web.AllowUnsafeUpdates;
                            web.AllowUnsafeUpdates = true;

                            var listId = web.Lists.Add(ListName, "Log List", SPListTemplateType.GenericList);
                            SPList list = web.Lists[listId];

                            SPFieldCollection fields = list.Fields;

                            // The third argument makes Date and Type required and the other
                            // columns optional. Note columns hold multi-line text.
                            fields.Add("Date", SPFieldType.DateTime, true);
                            fields.Add("Type", SPFieldType.Text, true);
                            fields.Add("Exception", SPFieldType.Text, false);
                            fields.Add("Stack Trace", SPFieldType.Note, false);
                            fields.Add("Inner Exception", SPFieldType.Text, false);
                            fields.Add("Inner Stack Trace", SPFieldType.Note, false);
                            fields.Add("Request", SPFieldType.Note, false);
                            fields.Add("Additional Information", SPFieldType.Note, false);

                            // Relies on the generic list's default view being named "All Items".
                            // That view is changed to show Date, Type and Request, newest first.
                            SPView view = list.Views["All Items"];
                            view.ViewFields.Add("Date");
                            view.ViewFields.Add("Type");
                            view.ViewFields.Add("Request");

                            view.Query = "<OrderBy><FieldRef Ascending=\"FALSE\" Name=\"Date\" /></OrderBy>";
                            view.Update();

                            list.Update();

                            web.AllowUnsafeUpdates = oldAU;
                        }
                    }
                }
            });
        }

        /// <summary>
        /// Returns the current web's URL inside a SharePoint request context and an empty string
        /// outside one.
        /// </summary>
        private string FormatRequest()
        {
            if (SPContext.Current != null)
            {
                return SPContext.Current.Web.Url;
            }

            return string.Empty;
        }

        #endregion
    }
}
