/*
 * Finds the list and view that a configured list URL points to, for a data provider whose entity
 * scope is ListUrl. It opens the site with elevated privileges, rewrites modern page URLs to a
 * plain list path, and checks that the requesting user can view the list's items. It returns the
 * list and view titles and ids. Access-denied errors pass through, and any other failure is
 * wrapped in a localized charts exception.
 */
using Weltetia.Charts.Business.ProviderResponse;
using Weltetia.Charts.Business.Providers.Base;
using Weltetia.Charts.DAL;
using Weltetia.Common.Utils.Extension;
using Microsoft.SharePoint;
using System;

namespace Weltetia.Charts.Business.Helpers
{
    public static class SPListUrlHelper
    {
       

        public static SPListUrlEntity ConnectToListUrl(IDataProvider provider)
        {
            try
            {
                var Configuration = provider.Configuration;

                string viewName = "";
                string viewId = "";
                string listName = "";
                string listId = "";

                var spUser = SPContext.Current.Web.CurrentUser;
                // For any other scope the block is skipped, and the method still reports success
                // with all four values empty.
                if ((DAL.Operations.eScopeTypes)System.Enum.Parse(typeof(DAL.Operations.eScopeTypes), Configuration.EntityScope) == DAL.Operations.eScopeTypes.ListUrl)
                {
                    SPSecurity.RunWithElevatedPrivileges(delegate ()
                    {

                        using (SPSite oSite = new SPSite(Configuration.ListUrl))
                        {
                            using (SPWeb oWeb = oSite.OpenWeb())
                            {
                                string inputUrl = Configuration.ListUrl;
                                if (Configuration.ListUrl.Contains("/_layouts/15", StringComparison.OrdinalIgnoreCase) &&
                                    Configuration.ListUrl.Contains("#", StringComparison.OrdinalIgnoreCase))
                                {
                                    inputUrl = Configuration.ListUrl.Split(new string[]{"/_layouts/15"}, StringSplitOptions.RemoveEmptyEntries)[0]
                                        + Configuration.ListUrl.Split(new string[] { "#" }, StringSplitOptions.RemoveEmptyEntries)[1];
                                }
                                
                                SPList oList = oWeb.GetListFromWebPartPageUrl(inputUrl);
                                if (!oList.DoesUserHavePermissions(spUser, SPBasePermissions.ViewListItems))
                                    throw new WeltetiaChartAccessDeniedException(ChartsLocalizationHelper.Settings.GetLocalizedCommonString("Exception_ListAccess"));
                                
                                listName = oList.Title;
                                listId = oList.ID.ToString();


                                // The first view whose server-relative URL matches this path,
                                // ignoring case, wins. If none matches, the view name and id stay
                                // empty.
                                string inputLocalPath = new Uri(inputUrl).LocalPath;
                                //Getting view name and id
                                foreach (SPView view in oList.Views)
                                {
                                    
                                    if (string.Compare(inputLocalPath, view.ServerRelativeUrl, StringComparison.InvariantCultureIgnoreCase) == 0)
                                    {
                                        viewName = view.Title;
                                        viewId = view.ID.ToString();
                                        break;
                                    }
                                }
                            }
                        }
                    });
                }

                return new SPListUrlEntity(true, "Connection succeeded", listName, listId, viewName, viewId);

            }
            catch (WeltetiaChartAccessDeniedException ex)
            {
                throw ex;
            }
            catch (Exception ex)
            {
                // Covers failures such as an unparsable scope name or site URL, or a list that
                // cannot be opened, and keeps the original error as the inner exception.
                throw new WeltetiaChartsException(ChartsLocalizationHelper.Settings.GetLocalizedCommonString("Exception_UnabletoConnectList"), ex);
            }

        }

    }
}
