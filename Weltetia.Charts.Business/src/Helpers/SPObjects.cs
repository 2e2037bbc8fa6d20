/*
 * Resolves which SharePoint site and web hold a configured list, then reads that list's items for
 * the current user, either as raw item collections or as a paged, flattened DataTable. The
 * constructor picks the site and web from the configuration's scope: a list URL, the current site,
 * or stored site and web GUIDs. When EntityScope is blank, the web is found by searching the
 * current web and its subsites. Each instance read method disposes the pair it holds and reopens
 * its own, so the SPSite and SPWeb properties show whatever was opened last. For the Others scope,
 * reads reopen the site with the current user's token and check ViewListItems, or the anonymous
 * mask, before returning any items.
 */
using Weltetia.Charts.Business.ProviderResponse;
using Weltetia.Charts.DAL.Operations;
using Weltetia.Charts.DAL.Providers;
using Weltetia.Common.Enums;
using Weltetia.Common.Utils;
using Weltetia.Common.Utils.Extension;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Taxonomy;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Xml;
using Dev.SharePoint.Utils.Extensions;

namespace Weltetia.Charts.Business.Helpers
{
    /// <summary>
    /// Holds one SPSite and SPWeb pair at a time, which the caller releases through Dispose; every
    /// instance method except the property getters replaces that pair.
    /// </summary>
    public class SPObjects : IDisposable
    {
        private ProviderConfiguration Configuration;
        /// <summary>
        /// Kept as text rather than a bool; it is only handed out through GetDataRecursive.
        /// </summary>
        private string getDataRecursive = "false";

        private string folderUrl;

        /// <summary>
        /// Opens the web objects at once, so Configuration.Entity must already be a GUID string, or
        /// new Guid throws a FormatException; a blank IsFolderRecursiveFetch becomes "false".
        /// </summary>
        public SPObjects(ProviderConfiguration configuration)
        {
            this.Configuration = configuration;

            folderUrl = Configuration.FolderPath;
            getDataRecursive = string.IsNullOrEmpty(Configuration.IsFolderRecursiveFetch) ? "false" : Configuration.IsFolderRecursiveFetch;

            SetWebObjects();
        }

        /// <summary>
        /// Takes the folder and recursion flag exactly as given, with no "false" default when the
        /// flag is null or empty.
        /// </summary>
        public SPObjects(ProviderConfiguration configuration, string _folderUrl, string _getDataRecursive)
        {
            this.Configuration = configuration;

            folderUrl = _folderUrl;
            getDataRecursive = _getDataRecursive;
            SetWebObjects();
        }

        /// <summary>
        /// Returns a provider whose EntityScope is already set untouched; otherwise it writes the
        /// site collection, web, web application and scope IDs onto that same provider instance and
        /// returns it.
        /// </summary>
        public static Providers.Base.IDataProvider UpdateListProvider(Providers.Base.IDataProvider provider, ref bool NeedToSave)
        {
            if (!string.IsNullOrEmpty(provider.Configuration.EntityScope))
            {
                return provider;
            }

            eScopeTypes Scope = eScopeTypes.Others;

            var listID = new Guid(provider.Configuration.Entity);
            Guid contextWebID;

            // Only the current web and its subsites are searched; if none holds the list,
            // FirstOrDefault yields Guid.Empty, which is then stored as the web.
            contextWebID = GetAllWebs()
            .Where(w => w.Lists.Contains(listID))
            .Select(w => w.ID)
            .FirstOrDefault();

            var SiteCollectionID = SPContext.Current.Site.ID;
            var WebAppID = SPContext.Current.Site.WebApplication.Id;


            // Example: if the list lives in the current web, the scope becomes CurrentSite; if it
            // lives in a subsite, the scope stays Others, keyed by that subsite's ID.
            if (contextWebID.Equals(SPContext.Current.Web.ID))
            {
                Scope = eScopeTypes.CurrentSite;
            }

            provider.Configuration.SiteCollection = SiteCollectionID.ToString();
            provider.Configuration.Web = contextWebID.ToString();
            provider.Configuration.WebApplication = WebAppID.ToString();
            provider.Configuration.EntityScope = ((int)Scope).ToString();

            // Only ever set to true, so when the early return is taken the caller's own value is
            // left as it was.
            NeedToSave = true;

            return provider;
        }

        /// <summary>
        /// Fills spsite and spweb for the configured scope; any scope outside the three cases
        /// leaves spweb null, and the Lists check below then throws.
        /// </summary>
        private void SetWebObjects()
        {
            var enumTypeval = SPOperationHelper.GetScopeType(Configuration);
            // A blank Web or SiteCollection becomes Guid.Empty rather than failing.
            var webGuid = !string.IsNullOrEmpty(Configuration.Web) ? new Guid(Configuration.Web) : Guid.Empty;
            var siteGuid = !string.IsNullOrEmpty(Configuration.SiteCollection) ? new Guid(Configuration.SiteCollection) : Guid.Empty;

            var isExternalList = false;

            var listID = new Guid(Configuration.Entity);

            //In case of existing connections
            if (string.IsNullOrEmpty(Configuration.EntityScope))
            {
                // A blank EntityScope overrides whatever GetScopeType returned, so the stored Web
                // GUID is replaced by the result of the search.
                enumTypeval = eScopeTypes.Others;
                webGuid = GetAllWebs()
                    .Where(w => w.Lists.Contains(listID))
                    .Select(w => w.ID)
                    .FirstOrDefault();

                siteGuid = SPContext.Current.Site.ID;
            }

            // Objects created inside this delegate run under the elevated account rather than the
            // request's user.
            SPSecurity.RunWithElevatedPrivileges(delegate ()
            {
                switch (enumTypeval)
                {
                    case eScopeTypes.ListUrl:
                        spsite = new SPSite(Configuration.ListUrl);
                        spweb = spsite.OpenWeb();
                        break;
                    case eScopeTypes.CurrentSite:
                        spsite = new SPSite(SPContext.Current.Site.ID);
                        spweb = spsite.OpenWeb(SPContext.Current.Web.ID);
                        break;
                    case eScopeTypes.Others:
                        spsite = new SPSite(siteGuid);
                        spweb = spsite.AllWebs[webGuid];
                        break;
                }
            });

            // A list that is missing from this web is simply treated as not external, and the
            // elevated pair is kept.
            if (spweb.Lists.Contains(listID))
            {
                SPList list = spweb.Lists[listID];
                isExternalList = SharePointUtils.IsExternalList(list);
            }

            // For an external list, the elevated pair is disposed and reopened outside the
            // elevation block, so later calls use the caller's own identity.
            if (isExternalList)
            {
                spweb.Dispose();
                spsite.Dispose();

                switch (enumTypeval)
                {
                    case eScopeTypes.ListUrl:
                        spsite = new SPSite(Configuration.ListUrl);
                        spweb = spsite.OpenWeb();
                        break;
                    case eScopeTypes.CurrentSite:
                        spsite = new SPSite(SPContext.Current.Site.ID);
                        spweb = spsite.OpenWeb(SPContext.Current.Web.ID);
                        break;
                    case eScopeTypes.Others:
                        spsite = new SPSite(siteGuid);
                        spweb = spsite.AllWebs[webGuid];
                        break;
                }
            }
        }

        /// <summary>
        /// Passing 0 makes the page size 2000, and passing null Columns means the Title header is
        /// left unrenamed.
        /// </summary>
        public DataTable GetListItemsForCurrentUser(Guid listID, SPQuery query)
        {
            return GetDataTableForCurrentUser(listID, query, 0, null);
        }

        /// <summary>
        /// Returns the matching items as an SPListItemCollection, or null when neither the
        /// signed-in user nor anonymous access grants ViewListItems.
        /// </summary>
        public SPListItemCollection GetDataTableForExternalList(Guid listID, SPQuery query, int TotalRecordsToRead)
        {
            //Validate Total Records
            TotalRecordsToRead = TotalRecordsToRead == 0 || TotalRecordsToRead > 2000 ? 2000 : TotalRecordsToRead;
            // Read once here; only the blank-EntityScope branch below reassigns it, and then to
            // the same Others value.
            var scopetype = SPOperationHelper.GetScopeType(Configuration);


            SPListItemCollection collListItems = null;

            // Releases the pair opened by the constructor or an earlier call before opening this
            // call's own pair.
            if (spweb != null)
            {
                spweb.Dispose();
            }
            if (spsite != null)
            {
                spsite.Dispose();
            }


            SPUserToken token = null;

            try
            {


                Guid siteGuid;
                Guid webGuid;

                switch (scopetype)
                {
                    case eScopeTypes.ListUrl:
                        spsite = new SPSite(Configuration.ListUrl);
                        spweb = spsite.OpenWeb();
                        break;
                    case eScopeTypes.CurrentSite:
                        {
                            // Opens fresh objects by ID, whereas GetDataTableForCurrentUser
                            // borrows the request's context objects for this case.
                            spsite = new SPSite(SPContext.Current.Site.ID);
                            spweb = spsite.OpenWeb(SPContext.Current.Web.ID);
                            break;
                        }
                    case eScopeTypes.Others:
                        webGuid = !string.IsNullOrEmpty(Configuration.Web) ? new Guid(Configuration.Web) : Guid.Empty;
                        siteGuid = !string.IsNullOrEmpty(Configuration.SiteCollection) ? new Guid(Configuration.SiteCollection) : Guid.Empty;

                        if (string.IsNullOrEmpty(Configuration.EntityScope))
                        {
                            scopetype = eScopeTypes.Others;
                            webGuid = GetAllWebs()
                                .Where(w => w.Lists.Contains(listID))
                                .Select(w => w.ID)
                                .FirstOrDefault();

                            siteGuid = SPContext.Current.Site.ID;
                        }

                        // The site and web are opened elevated first, because reading AllUsers
                        // further down needs that access.
                        SPSecurity.RunWithElevatedPrivileges(delegate ()
                        {
                            spsite = new SPSite(siteGuid);
                            spweb = spsite.AllWebs[webGuid];
                        });

                        break;
                }

                // The Lists indexer throws if the list is not in the opened web, and the outer
                // catch then rethrows.
                var currentList = spweb.Lists[listID];
                SPUser spUser = SPContext.Current.Web.CurrentUser;


                // A signed-in user with a login name takes the per-user path; any other request is
                // checked against the list's anonymous mask.
                if (spUser != null && spUser.LoginName != null)
                {
                    // The lowercased login is the fallback name: if GetModifiedLoginName throws,
                    // it is kept; if only the SiteUsers lookup throws, the modified name is kept
                    // and the context user is used instead.
                    var userLoginName = SPContext.Current.Web.CurrentUser.LoginName.ToLower();
                    try
                    {
                        userLoginName = SharePointUtils.GetModifiedLoginName(SPContext.Current.Web.CurrentUser.LoginName, spsite.WebApplication.UseClaimsAuthentication);
                        spUser = spweb.SiteUsers[userLoginName];
                    }
                    catch (Exception)
                    {
                        spUser = SPContext.Current.Web.CurrentUser;
                    }

                    // Only the Others scope swaps the elevated pair for one opened with the user's
                    // token, so the items are read as that user and not as the elevated account.
                    if (scopetype == eScopeTypes.Others)
                    {

                        SPSecurity.RunWithElevatedPrivileges(delegate ()
                        {
                            // AllUsers lookup runs elevated, because the token has to be fetched
                            // before the user-scoped site exists.
                            token = spweb.AllUsers[userLoginName].UserToken;
                        });

                        if (spweb != null)
                        {
                            spweb.Dispose();
                        }
                        if (spsite != null)
                        {
                            spsite.Dispose();
                        }
                        // Recomputes the same web and site GUIDs as above; with a blank
                        // EntityScope this repeats the full web search.
                        webGuid = !string.IsNullOrEmpty(Configuration.Web) ? new Guid(Configuration.Web) : Guid.Empty;
                        siteGuid = !string.IsNullOrEmpty(Configuration.SiteCollection) ? new Guid(Configuration.SiteCollection) : Guid.Empty;

                        if (string.IsNullOrEmpty(Configuration.EntityScope))
                        {
                            scopetype = eScopeTypes.Others;
                            webGuid = GetAllWebs()
                                .Where(w => w.Lists.Contains(listID))
                                .Select(w => w.ID)
                                .FirstOrDefault();

                            siteGuid = SPContext.Current.Site.ID;
                        }

                        // SPSite with a user token opens the site collection under that user's
                        // identity.
                        spsite = new SPSite(siteGuid, token);
                        spweb = spsite.OpenWeb(webGuid);

                        currentList = spweb.Lists[listID];
                    }

                    // Items are returned only when spUser has ViewListItems on the list; otherwise
                    // the method returns null.
                    if (currentList.DoesUserHavePermissions(spUser, SPBasePermissions.ViewListItems))
                    {
                        collListItems = currentList.GetItems(query);
                    }
                }
                else
                {
                    // Bitwise test: the ViewListItems bit must be set in the anonymous permission
                    // mask, or null is returned.
                    if ((currentList.AnonymousPermMask64 & SPBasePermissions.ViewListItems) == SPBasePermissions.ViewListItems)
                    {
                        collListItems = currentList.GetItems(query);
                    }
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }

            return collListItems;
        }

        /// <summary>
        /// Returns a flattened DataTable of the list's items, or null when the user or anonymous
        /// access lacks ViewListItems; CatchAccessDeniedException is restored on every exit by the
        /// finally.
        /// </summary>
        public DataTable GetDataTableForCurrentUser(Guid listID, SPQuery query, int TotalRecordsToRead, IList<DataColumnDefinition> Columns)
        {

            // Saved so the finally block can put it back whatever happens inside.
            var catchAccessException = SPSecurity.CatchAccessDeniedException;
            SPUser currentUser = SPContext.Current.Web.CurrentUser;

            // With this set to false, an access-denied error is raised as an exception and not
            // handled by SharePoint's own redirect.
            SPSecurity.CatchAccessDeniedException = false;
            var scopetype = SPOperationHelper.GetScopeType(Configuration);

            // Fields are nulled after disposal, so a failure before reopening does not leave them
            // pointing at disposed objects.
            if (spweb != null)
            {
                spweb.Dispose();
                spweb = null;
            }


            if (spsite != null)
            {
                spsite.Dispose();
                spsite = null;
            }

            SPUserToken token = null;

            DataTable dt = null;
            try
            {
                SPList list;
                try
                {
                    Guid siteGuid;
                    Guid webGuid;

                    switch (scopetype)
                    {
                        case eScopeTypes.ListUrl:
                            spsite = new SPSite(Configuration.ListUrl);
                            spweb = spsite.OpenWeb();
                            break;
                        case eScopeTypes.CurrentSite:
                            {
                                // Borrows the request's context objects instead of opening new
                                // ones.
                                spsite = SPContext.Current.Site;
                                spweb = SPContext.Current.Web;
                                break;
                            }
                        case eScopeTypes.Others:
                            webGuid = !string.IsNullOrEmpty(Configuration.Web) ? new Guid(Configuration.Web) : Guid.Empty;
                            siteGuid = !string.IsNullOrEmpty(Configuration.SiteCollection) ? new Guid(Configuration.SiteCollection) : Guid.Empty;

                            if (string.IsNullOrEmpty(Configuration.EntityScope))
                            {
                                scopetype = eScopeTypes.Others;
                                webGuid = GetAllWebs()
                                    .Where(w => w.Lists.Contains(listID))
                                    .Select(w => w.ID)
                                    .FirstOrDefault();

                                siteGuid = SPContext.Current.Site.ID;
                            }

                            SPSecurity.RunWithElevatedPrivileges(delegate ()
                            {
                                spsite = new SPSite(siteGuid);
                                spweb = spsite.AllWebs[webGuid];
                            });

                            break;
                    }

                    list = spweb.Lists[listID];

                    if (currentUser != null && currentUser.LoginName != null)
                    {
                        var userLoginName = SPContext.Current.Web.CurrentUser.LoginName.ToLower();

                        // The inner catch falls back to the context user; the finally restores the
                        // access flag already at this point, so the permission check and paging
                        // below start with the caller's setting.
                        try
                        {
                            try
                            {
                                userLoginName = SharePointUtils.GetModifiedLoginName(SPContext.Current.Web.CurrentUser.LoginName, spsite.WebApplication.UseClaimsAuthentication);
                                currentUser = spweb.SiteUsers[userLoginName];
                            }
                            catch (Exception)
                            {
                                currentUser = SPContext.Current.Web.CurrentUser;
                            }
                        }
                        finally
                        {
                            SPSecurity.CatchAccessDeniedException = catchAccessException;
                        }
                        // Same token-based reopen as in GetDataTableForExternalList, so the list
                        // is read under the user's own permissions.
                        if (scopetype == eScopeTypes.Others)
                        {
                            SPSecurity.RunWithElevatedPrivileges(delegate ()
                            {
                                token = spweb.AllUsers[userLoginName].UserToken;
                            });

                            if (spweb != null)
                            {
                                spweb.Dispose();
                            }
                            if (spsite != null)
                            {
                                spsite.Dispose();
                            }
                            webGuid = !string.IsNullOrEmpty(Configuration.Web) ? new Guid(Configuration.Web) : Guid.Empty;
                            siteGuid = !string.IsNullOrEmpty(Configuration.SiteCollection) ? new Guid(Configuration.SiteCollection) : Guid.Empty;

                            if (string.IsNullOrEmpty(Configuration.EntityScope))
                            {
                                scopetype = eScopeTypes.Others;
                                webGuid = GetAllWebs()
                                    .Where(w => w.Lists.Contains(listID))
                                    .Select(w => w.ID)
                                    .FirstOrDefault();

                                siteGuid = SPContext.Current.Site.ID;
                            }

                            spsite = new SPSite(siteGuid, token);
                            spweb = spsite.OpenWeb(webGuid);

                            list = spweb.Lists[listID];
                        }

                        // GetDataTableFromList is reached only when the permission check passes;
                        // otherwise dt stays null.
                        if (list.DoesUserHavePermissions(currentUser, SPBasePermissions.ViewListItems))
                        {
                            dt = GetDataTableFromList(list, query, TotalRecordsToRead, Columns, listID);
                        }
                    }
                    else
                    {
                        if ((list.AnonymousPermMask64 & SPBasePermissions.ViewListItems) == SPBasePermissions.ViewListItems)
                        {
                            dt = GetDataTableFromList(list, query, TotalRecordsToRead, Columns, listID);
                        }
                    }
                }
                catch (Exception ex)
                {
                    throw ex;
                }
            }
            finally
            {
                SPSecurity.CatchAccessDeniedException = catchAccessException;
            }

            return dt;
        }

        /// <summary>
        /// Reopens the pair for the configured scope and looks the login name up in SiteUsers;
        /// unlike the other reads, a blank EntityScope triggers no web search here.
        /// </summary>
        public SPUser GetUserFromLoginName(string loginName)
        {
            var catchAccessException = SPSecurity.CatchAccessDeniedException;
            SPUser currentUser = SPContext.Current.Web.CurrentUser;

            SPSecurity.CatchAccessDeniedException = false;
            var scopetype = SPOperationHelper.GetScopeType(Configuration);

            if (spweb != null)
            {
                spweb.Dispose();
                spweb = null;
            }
            if (spsite != null)
            {
                spsite.Dispose();
                spsite = null;
            }

            switch (scopetype)
            {
                case eScopeTypes.ListUrl:
                    spsite = new SPSite(Configuration.ListUrl);
                    spweb = spsite.OpenWeb();
                    break;
                case eScopeTypes.CurrentSite:
                    {
                        spsite = SPContext.Current.Site;
                        spweb = SPContext.Current.Web;
                        break;
                    }
                case eScopeTypes.Others:
                    Guid webGuid = !string.IsNullOrEmpty(Configuration.Web) ? new Guid(Configuration.Web) : Guid.Empty;
                    Guid siteGuid = !string.IsNullOrEmpty(Configuration.SiteCollection) ? new Guid(Configuration.SiteCollection) : Guid.Empty;

                    SPSecurity.RunWithElevatedPrivileges(delegate ()
                    {
                        spsite = new SPSite(siteGuid);
                        spweb = spsite.AllWebs[webGuid];
                    });

                    break;
            }

            // The name is used exactly as passed, with none of the login-name conversion applied
            // elsewhere.
            return spweb.SiteUsers[loginName];
        }


        /// <summary>
        /// Pages through list.GetItems into one DataTable, flattening multi-value fields and
        /// dropping noise columns along the way. The loop stops when paging ends, or after a single
        /// page if the query's own RowLimit is smaller than the page size.
        /// </summary>
        private DataTable GetDataTableFromList(SPList list, SPQuery query, int TotalRecordsToRead, IList<DataColumnDefinition> Columns, Guid listID)
        {
            var user = SPContext.Current.Web.CurrentUser;

            //Validate Total Records
            TotalRecordsToRead = TotalRecordsToRead == 0 || TotalRecordsToRead > 2000 ? 2000 : TotalRecordsToRead;
            DataTable dt = null;

            // This is the caller's own SPQuery object, so RowLimit, ViewAttributes, the Query text
            // and the paging position below are all changed on it.
            SPQuery spQuery = query;
            // Example: 0 or 5000 becomes 2000, while 500 stays 500. A negative count passes the
            // clamp, and Convert.ToUInt32 then throws an OverflowException.
            var rowCount = Convert.ToUInt32(TotalRecordsToRead);

            var isQueryHasLimit = false;
            // Example: RowLimit 100 with 2000 allowed gives a single page of 100 rows. RowLimit 0
            // or 3000 gives pages of 2000, fetched until the list runs out, so 2000 is a page size
            // here and not a cap on the total.
            if (query != null && query.RowLimit > 0 && query.RowLimit < rowCount)
            {
                //If User wants that total records that he wants is lesser than specified in query
                rowCount = query.RowLimit;

                isQueryHasLimit = true;
            }

            spQuery.RowLimit = rowCount;

            //Only fetch Files
            if (spQuery.ViewAttributes == null)
                spQuery.ViewAttributes = @"Scope=""FilesOnly""";


            // Computed here, but nothing further in this method reads it.
            var IsExternalList = SharePointUtils.IsExternalList(list);

            // Keyed by "Taxonomy", "Lookup" and "MultiChoice", the three keys
            // ProcessMultiValueData reads.
            Dictionary<string, List<ListDataHelper.FieldInfo>> MultiValueFields = ListDataHelper.ProcessSPFields(list);

            // CAML query text can hold sibling elements with no single root, so it is wrapped in a
            // Query element to parse. Any GroupBy is removed and the remaining inner XML is
            // written back.
            if (!string.IsNullOrEmpty(spQuery.Query))
            {
                XmlDocument xd = new XmlDocument();
                xd.LoadXml("<Query>" + spQuery.Query + "</Query>");
                var groupBy = (XmlElement)xd.SelectSingleNode("//GroupBy");
                if (groupBy != null)
                {
                    groupBy.ParentNode.RemoveChild(groupBy);

                    spQuery.Query = xd.DocumentElement.InnerXml;
                }
            }

            List<int> folderIds = new List<int>();

            do
            {
                // Set to false only around the fetch, so an access failure throws; afterwards it
                // is left true, and the caller's finally restores the saved value.
                SPSecurity.CatchAccessDeniedException = false;

                SPListItemCollection spListItemCollection = null;

                spListItemCollection = list.GetItems(spQuery);

                var table = spListItemCollection.GetDataTable();

                SPSecurity.CatchAccessDeniedException = true;

                table = RemoveJunkColumns(table);

                //Process all MultiValue Fields
                ProcessMultiValueData(table, MultiValueFields, spListItemCollection);

                //Process all calculated Fields, like: Title (Link Only Title column)
                ListDataHelper.ProcessCalculatedColumns(table, Columns);

                //On the first attempt create table
                if (dt == null)
                {
                    // The first page's table becomes the result, and later pages are merged into
                    // it.
                    dt = table;
                }
                else//else merge it 
                {
                    dt.Merge(table);
                }

                // Writing the position onto query also moves spQuery, which is the same object, so
                // the next GetItems continues after this page.
                query.ListItemCollectionPosition = spListItemCollection.ListItemCollectionPosition;

            } while (query.ListItemCollectionPosition != null && !isQueryHasLimit);

            //Bind title header with display name
            if (dt.Columns["Title"] != null && Columns != null)
            {
                // The first column definition named "Title" supplies the display name; with no
                // such definition, the column keeps its name.
                var ColumnInfo = Columns.Where(i => i.ColumnName == "Title").FirstOrDefault();
                if (ColumnInfo != null)
                {
                    dt.Columns["Title"].ColumnName = ColumnInfo.Title;
                }
            }

            return dt;
        }


        /// <summary>
        /// Passes a null user to DoesUserHavePermissions for each item and collects the IDs of
        /// items for which it returns false.
        /// </summary>
        private IList<int> StoreItemForAnonymousUser(SPListItemCollection collListItems)
        {
            IList<int> Ids = new List<int>();
            foreach (SPListItem item in collListItems)
            {
                if (!item.DoesUserHavePermissions(null, SPBasePermissions.ViewListItems))
                {
                    Ids.Add(item.ID);
                }
            }

            return Ids;
        }




        /* Code to fetch managed metadata for the item in multiple scenerio */
        private void ProcessMultiValueData(DataTable Table, Dictionary<string, List<ListDataHelper.FieldInfo>> MultiValueColumns, SPListItemCollection SPItems)
        {
            // Names are taken once, so fields absent from this page's table can be pruned below.
            var TableColumns = Table.Columns.Cast<DataColumn>().Select(i => i.ColumnName).ToList();
            var TableRows = Table.Rows;
            //Get Managed Metadata Columns that belongs to this table
            var TaxColumns = MultiValueColumns["Taxonomy"];
            // Indexing these keys throws a KeyNotFoundException if ProcessSPFields did not supply
            // all three.
            var LookUpColumns = MultiValueColumns["Lookup"];
            var MultiChoiceColumns = MultiValueColumns["MultiChoice"];

            // RemoveAll changes the lists inside the shared dictionary, so fields pruned on the
            // first page stay pruned for every later page of the same loop.
            TaxColumns.RemoveAll(x => !TableColumns.Contains(x.ColumnName));
            LookUpColumns.RemoveAll(x => !TableColumns.Contains(x.ColumnName));
            MultiChoiceColumns.RemoveAll(x => !TableColumns.Contains(x.ColumnName));

            //If table doesnt have anything, break
            if (TaxColumns.Count == 0 && LookUpColumns.Count == 0 && MultiChoiceColumns.Count == 0)
            {
                return;
            }

            // A key on ID lets Rows.Find match each SPListItem to its row.
            Table.PrimaryKey = new DataColumn[] { Table.Columns["ID"] };

            foreach (SPListItem item in SPItems)
            {
                DataRow dr = Table.Rows.Find(item.ID);

                foreach (var col in TaxColumns)
                {
                    string _val = item.GetFormattedValue(col.ColumnName);
                    if (!string.IsNullOrEmpty(_val))
                    {
                        // Example: a formatted value "Red|x;Blue|y" splits on ';' into "Red|x" and
                        // "Blue|y"; keeping the text before '|' in each gives "Red, Blue".
                        _val = string.Join(", ", _val.Split(new[] { ';' }).Select(i => i.Split('|')[0]).ToArray());
                        dr[col.ColumnName] = _val;
                    }
                }

                foreach (var col in LookUpColumns)
                {
                    // Only multi-value lookups cast to SPFieldLookupValueCollection; for a single
                    // value the cast gives null, and the cell keeps GetDataTable's text.
                    var _val = item[col.Id] as SPFieldLookupValueCollection;
                    if (_val != null && _val.Count > 0)
                    {
                        var formattedString = string.Join(", ", _val.Cast<SPFieldLookupValue>().Select(val => val.LookupValue).ToArray());
                        dr[col.ColumnName] = formattedString;
                    }
                }

                foreach (var col in MultiChoiceColumns)
                {
                    var _val = item.GetFormattedValue(col.ColumnName);
                    // Example: ";#A;#B;#" splits on ";#" with empty entries dropped, giving "A,
                    // B".
                    _val = string.Join(", ", _val.Split(new[] { ";#" }, StringSplitOptions.RemoveEmptyEntries));
                    dr[col.ColumnName] = _val;
                }
            }

            // Cleared so that DataTable.Merge in the caller appends the next page's rows rather
            // than matching them by key.
            Table.PrimaryKey = null;
        }

        /// <summary>
        /// Drops the named system columns wherever they appear in the table and returns the same
        /// table instance.
        /// </summary>
        private DataTable RemoveJunkColumns(DataTable Table)
        {
            string[] junkColumns = { "_UIVersionString", "Attachments", "DocIcon", "ItemChildCount", "FolderChildCount" };
            // The names are copied with ToList first, because removing a column while enumerating
            // Columns would throw.
            foreach (var colName in Table.Columns.Cast<DataColumn>().Select(i => i.ColumnName).ToList())
            {
                if (junkColumns.Contains(colName))
                {
                    Table.Columns.Remove(colName);
                }
            }

            return Table;
        }

        /// <summary>
        /// Returns the IDs of every item in the list's Folders collection.
        /// </summary>
        private List<int> GetFolderIds(SPList List)
        {
            return List.Folders.OfType<SPListItem>().Select(i => i.ID).ToList();
        }

        #region Helpers
        /// <summary>
        /// Collects the current web and all webs beneath it, opened by ID under elevated
        /// privileges. Order is depth first: the current web, then the first child and its whole
        /// subtree, then the next child.
        /// </summary>
        private static IEnumerable<SPWeb> GetAllWebs()
        {
            List<SPWeb> result = new List<SPWeb>();
            SPSecurity.RunWithElevatedPrivileges(delegate ()
            {
                using (var site = new SPSite(SPContext.Current.Site.ID))
                {
                    using (var web = site.OpenWeb(SPContext.Current.Web.ID))
                    {
                        GetAllSubsites(result, web);
                    }
                }
            });

            return result;
        }

        /// <summary>
        /// Adds the web before recursing, so each parent comes before its descendants.
        /// </summary>
        private static void GetAllSubsites(ICollection<SPWeb> webs, SPWeb currentWeb)
        {
            webs.Add(currentWeb);

            foreach (SPWeb web in currentWeb.Webs)
                GetAllSubsites(webs, web);
        }
        #endregion


        /// <summary>
        /// The recursion flag chosen by whichever constructor was used, as text.
        /// </summary>
        public string GetDataRecursive
        {
            get
            {
                return getDataRecursive;
            }
        }

        public string FolderUrl
        {
            get
            {
                return folderUrl;
            }
        }

        /// <summary>
        /// The site from the most recent open, which for the CurrentSite scope may be the request's
        /// context site.
        /// </summary>
        public SPSite SPSite
        {
            get
            {
                return spsite;
            }
        }

        public SPWeb SPWeb
        {
            get
            {
                return spweb;
            }
        }

        /// <summary>
        /// Replaced by the constructor and by every instance read; when either open fails, these
        /// may be null or already disposed.
        /// </summary>
        private SPSite spsite;
        private SPWeb spweb;

        /// <summary>
        /// Disposes the web before the site that owns it, then drops both references.
        /// </summary>
        public void Dispose()
        {
            spweb.Dispose();
            spsite.Dispose();
            spweb = null;

            spsite = null;
        }
    }
}
