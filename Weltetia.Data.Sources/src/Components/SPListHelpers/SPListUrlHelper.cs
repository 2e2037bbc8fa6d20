/*
 * Resolves a SharePoint list and view from a configured URL and reports them in an
 * SPListUrlEntity. ConnectToListUrl acts only when the configuration's ListLocation is Url. It
 * opens the site and web under elevated privileges, turns a _layouts/15 URL with a '#' fragment
 * into a direct list URL, resolves the list and checks that the calling user may view its items.
 * It then matches a view by server-relative URL and asks SPListDataHelper.ListHasFolder whether
 * the list has folders. Any exception, including a failed access check, reaches the caller.
 */
namespace Weltetia.Data.Sources.Components.SPListHelpers
{
    using Weltetia.Common.Utils.Extension;
    using Weltetia.Data.Sources.Configuration;
    using Microsoft.SharePoint;
    using System;
    using System.Linq;

    /// <summary>
    /// A set of utility methods to perform actions using a list url as a source of data
    /// </summary>
    public static class SPListUrlHelper
    {
        /// <summary>
        /// Connect to a SharePoint list using its URL and find the list, the matching view and whether the list has folders.
        /// </summary>
        /// <param name="provider">The configuration containing the url to connect to</param>
        /// <returns>The SPListUrlEntity object that contains the list details</returns>
        public static SPListUrlEntity ConnectToListUrl(SPListDataSourceConfiguration provider)
        {
            try
            {
                SPListDataSourceConfiguration Configuration = provider;
                string viewName = "";
                string viewId = "";
                string listName = "";
                string listId = "";
                bool hasfolders = false;
                // Captured before elevation so the permission check below tests the requesting
                // user rather than the elevated account the delegate runs as.
                SPUser currentUser = SPContext.Current.Web.CurrentUser;

                if (Configuration.ListLocation == SPListLocation.Url)
                {
                    // The delegate fills the outer locals listName, listId, viewName, viewId and
                    // hasfolders, which the return statement reads after it completes.
                    SPSecurity.RunWithElevatedPrivileges(delegate()
                    {
                        string url = Configuration.ListUrl;
                        using (SPSite site = new SPSite(url))
                        {
                            using (SPWeb web = site.OpenWeb())
                            {
                                if ((Configuration.ListUrl.Contains("/_layouts/15", StringComparison.OrdinalIgnoreCase)) && Configuration.ListUrl.Contains("#", StringComparison.OrdinalIgnoreCase))
                                {
                                    url = Configuration.ListUrl.Split(new string[] { "/_layouts/15" }, StringSplitOptions.RemoveEmptyEntries)[0] + Configuration.ListUrl.Split(new string[] { "#" }, StringSplitOptions.RemoveEmptyEntries)[1];
                                }

                                SPList list = web.GetListFromWebPartPageUrl(url);
                                if (list.DoesUserHavePermissions(currentUser, SPBasePermissions.ViewListItems))
                                {
                                    listName = list.Title;
                                    listId = list.ID.ToString();
                                    // For the example above localPath is
                                    // /sites/a/Lists/X/AllItems.aspx; if no view's server-relative
                                    // URL equals it ignoring case, viewName and viewId stay empty.
                                    string localPath = new Uri(url).LocalPath;

                                    foreach (SPView spview in list.Views)
                                    {
                                        if (string.Compare(localPath, spview.ServerRelativeUrl, StringComparison.InvariantCultureIgnoreCase) == 0)
                                        {
                                            viewName = spview.Title;
                                            viewId = spview.ID.ToString();
                                            break;
                                        }
                                    }

                                    hasfolders = SPListDataHelper.ListHasFolder(list);
                                }
                                else
                                {
                                    // Thrown inside the delegate, this leaves the delegate and
                                    // reaches the outer catch, which rethrows it to the caller.
                                    throw new UnauthorizedAccessException();
                                }
                            }
                        }
                    });
                }

                // Successful is true whenever this line is reached; for any other ListLocation the
                // list and view fields are empty strings and HasFolders is false.
                return new SPListUrlEntity(true, "Connection succeeded",listName,listId,viewName,viewId,hasfolders);
            }
            catch (Exception ex)
            {
                throw (ex);
            }
        }

    /// <summary>
    /// Result of a list URL connection: a success flag, a message, the resolved list and view names
    /// and IDs, and whether the list has folders.
    /// </summary>
    public class SPListUrlEntity
    {
        /// <summary>
        /// Gets a value indicating whether the operation was successful.
        /// </summary>
        public bool Successful { get; protected set; }

        /// <summary>
        /// Gets the error message in case the operation failed.
        /// </summary>
        public string Message { get; protected set; }

        public string ListName { get; protected set; }

        public string ListId { get; protected set; }

        public string ViewName { get; protected set; }

        public string ViewId { get; protected set; }

        public bool HasFolders { get; protected set; }

        /// <summary>
        /// Sets only the status; ListName, ListId, ViewName and ViewId stay null and HasFolders
        /// stays false.
        /// </summary>
        public SPListUrlEntity(bool successful, string errorMessage)
        {
            this.Successful = successful;
            this.Message = errorMessage;
        }

        public SPListUrlEntity()
        {
            this.Successful = true;
            this.Message = string.Empty;
        }

        public SPListUrlEntity(bool successful, string errorMessage, string listName,string listId, string viewName, string viewId,bool hasFolders)
        {
            this.Successful = successful;
            this.Message = errorMessage;
            this.ListName = listName;
            this.ListId = listId;
            this.ViewName = viewName;
            this.ViewId = viewId;
            this.HasFolders = hasFolders;
        }
    }
    }
}
