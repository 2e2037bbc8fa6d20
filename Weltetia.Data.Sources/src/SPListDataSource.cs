/*
 * Reads items from a SharePoint list chosen by configuration into DataTables for the chart data
 * source framework, and also serves the configuration screens with lists, views, the folder tree
 * and a classification of a view's query. The list is located either by URL, by the current site
 * or by site collection and web GUIDs. Before the query runs, the configured filter operations,
 * the selected view's Where and OrderBy, "[me]" user tokens and values from connected consumer web
 * parts are merged into one CAML query. Rows then pass in memory through grouping, pivoting or
 * aggregation, sorting, top-N and column trimming. Column discovery is lazy and cached in
 * _Columns, and each SPSite and SPWeb opened here is disposed in a finally block or at the end of
 * its delegate.
 */
using Weltetia.Common.Utils;
using Weltetia.Common.Utils.Extension;
using Weltetia.Data.Sources.Base;
using Weltetia.Data.Sources.Components;
using Weltetia.Data.Sources.Components.DataSourceResponse;
using Weltetia.Data.Sources.Components.SPListHelpers;
using Weltetia.Data.Sources.Configuration;
using Weltetia.Data.Sources.Operations;
using Weltetia.Data.Sources.Operations.FilterQueryOperations;
using Weltetia.Data.Sources.Operations.OperationProviders;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using Dev.SharePoint.Utils.Extensions;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace Weltetia.Data.Sources
{
    /// <summary>
    /// SharePoint List data source
    /// </summary>
    public class SPListDataSource : DataSourceBase
    {
        /// <summary>
        /// Query Related stuff
        /// </summary>
        private readonly CamlQueryOperations _operationProvider;
        /// <summary>
        /// Cache for the column list built with non-normalized names, so Title and LinkTitle keep
        /// their internal names. The Columns getter fills it, and GetColumns(false) also writes it
        /// directly.
        /// </summary>
        private IList<DataColumn> _Columns;
        /// <summary>
        /// Receives the column list built by GetColumns(true), in which a Title or LinkTitle field
        /// is named by its display title when that title differs from the internal name.
        /// </summary>
        private IList<DataColumn> _GetNormalizedColumns;

        /// <summary>
        /// The base class builds filter text through this property. Here it always returns the CAML
        /// provider created in the constructor, so ProcessFilterOperation, GetCombineOperation and
        /// GetOrOperation all produce CAML fragments.
        /// </summary>
        protected override FilterQueryOperationsBase FilterQueryOperationProvider
        {
            get { return _operationProvider; }
        }

        /// <summary>
        /// Lazily loaded list of columns with internal names. It is used to build the transform
        /// dictionaries that map names between filter operations, view fields and the query.
        /// </summary>
        protected IList<DataColumn> Columns
        {
            get
            {
                // GetColumns returns null when no list ID is configured, so in that case the cache
                // stays null and every later access opens SharePoint and tries again.
                if (_Columns == null)
                {
                    _Columns = GetColumns(false);
                }
                return _Columns;
            }

            set { _Columns = value; }
        }

        /// <summary>
        /// Constructor
        /// </summary>
        public SPListDataSource(DataSourceConfiguration configuration)
            : base(configuration)
        {
            // The provider gets a reference to this data source. Its Fields collection is assigned
            // later, in GetDataFromStorage, just before the filter operations are turned into
            // CAML.
            _operationProvider = new CamlQueryOperations(this);
        }

        /// <summary>
        /// Returns the parsing response. If data source is valid and we are able to connect to data source then true is returned otherwise false.
        /// </summary>
        /// <param name="values">URL, table name or source, column list name, etc</param>
        /// <returns></returns>
        public override DataSourceConnectResponse Connect(params object[] values)
        {
            // Nothing is opened or checked here. Any arguments produce a successful response
            // carrying the localized "successfully parsed" message.
            return new DataSourceConnectResponse(true, DataSourceLocalizationSettings.CommonStrings.GetLocalizedCommonString("WP_Charts_DataSuccessfullyParsedInfoResponse"));
        }

        /// <summary>
        /// Get all columns of this data source
        /// </summary>
        /// <returns></returns>
        public override IEnumerable<DataColumn> GetAllColumns()
        {
            // Uses normalized names and rebuilds the list from SharePoint on every call, replacing
            // _GetNormalizedColumns each time.
            return GetColumns(true);
        }

        /// <summary>
        /// Get the Columns to use to actually get the data in this datasource
        /// </summary>
        /// <param name="previewConfiguration"></param>
        /// <returns></returns>
        public override IEnumerable<DataColumn> GetColumnsToView(DataPreviewConfiguration previewConfiguration)
        {
            // Runs a full retrieval with the given preview settings and no consumer connections,
            // only to read the schema of the resulting table. The returned columns therefore
            // reflect grouping, pivoting and selected-field trimming when the preview
            // configuration enables them.
            return GetDataFromStorage(previewConfiguration, null).Columns.Cast<DataColumn>();
        }

        /// <summary>
        /// Returns datatable with data stored in Sharepoint list
        /// </summary>
        /// <returns></returns>
        protected override DataTable GetDataFromStorage(DataPreviewConfiguration previewConfiguration, IList<ConsumedConnectionInformation> consumedConnection)
        {
            // Delegates to the private overload with a record count of 0, which is handed
            // unchanged to SPObjects.
            return GetDataFromStorage(previewConfiguration, consumedConnection, 0);
        }

        /// <summary>
        /// Gets all the suggestions from a field
        /// </summary>
        /// <param name="fieldName">The field name from where suggestions are to be given</param>
        /// <returns>IList<string></returns>
        public override IList<string> GetSuggestions(string fieldName)
        {
            // Fetches only the requested field, under the configured view's row limit, scope and
            // folder but without the configured filters. Any failure inside this helper is
            // rethrown as WeltetiaSuggestionLimitExceededException.
            DataTable dt = GetDataTableForSingleField(fieldName);
            try
            {
                // Takes distinct values with a cap of 500. An ArgumentOutOfRangeException from the
                // distinct helper is reported to callers as the suggestion limit exception, so
                // both paths surface the same exception type.
                return dt.GetDistinctElements<string>(fieldName, 500L);
            }
            catch(ArgumentOutOfRangeException)
            {
                throw new WeltetiaSuggestionLimitExceededException();
            }
        }

        /// <summary>
        /// Gets distinct values
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="fieldName">The field name from where distinct values are to be outputted</param>
        /// <returns>IList<string></returns>
        public override IList<T> GetDistinctValues<T>(string fieldName)
        {
            // A freshly constructed DataPreviewConfiguration is used, so whether filters,
            // grouping, sorting and top values apply depends on that type's defaults. A null table
            // yields an empty list instead of an exception.
            DataTable dt = GetDataFromStorage(new DataPreviewConfiguration(), null);
            if (dt != null)
            {
                return dt.GetDistinctElements<T>(fieldName);
            }
            //Just give an empty list.
            return new List<T>();
        }

        /// <summary>
        /// Builds the CAML query that filter data source. This function does not parse query. If there is not filter than empty string is returned.
        /// </summary>
        /// <returns></returns>
        protected override string BuildFilterQuery()
        {
            // Filter column names are renamed in place through the transform dictionary built from
            // Columns before CAML is produced, and they are renamed back at the end. Both calls
            // mutate Configuration.FilterOperations, so the second rename must follow every
            // successful build or the configuration keeps the query-side names.
            RenameFilterOperations(SPListDataHelper.GetTransformDictionary(false, Columns));
            string query = string.Empty;

            // With no filter operations the empty string is returned at once. The rename above had
            // nothing to change in that case, so skipping the restore leaves the configuration as
            // it was.
            if (Configuration.FilterOperations.Count > 0)
            {
                query = FilterQueryOperationProvider.ProcessFilterOperation(Configuration.FilterOperations[0]);
            }
            else
            {
                return string.Empty;
            }

            // Folds the later operations onto the first one from left to right. Each operation's
            // template contains "{0}", which is replaced by the query built so far. For A, then B
            // with AND, then C with OR, the result is C's OR template wrapping B's AND template
            // wrapping A, i.e. ((A and B) or C) with no operator precedence. The LogicalType of
            // the first operation is never read.
            for (int i = 1; i < Configuration.FilterOperations.Count; i++)
            {
                switch (Configuration.FilterOperations[i].LogicalType)
                {
                    case LogicalType.AND:
                        query = FilterQueryOperationProvider.GetCombineOperation(FilterQueryOperationProvider.ProcessFilterOperation(Configuration.FilterOperations[i])).Replace("{0}", query);
                        break;
                    case LogicalType.OR:
                        query = FilterQueryOperationProvider.GetOrOperation(FilterQueryOperationProvider.ProcessFilterOperation(Configuration.FilterOperations[i])).Replace("{0}", query);
                        break;
                    default:
                        // Only AND and OR are accepted for the second and later operations. Any
                        // other value aborts the whole build with a localized exception.
                        throw new WeltetiaDataSourceException(DataSourceLocalizationSettings.CommonStrings.GetLocalizedCommonString("Exception_InvalidFilterOption"));
                }
            }

            // Restores the configured names with the reverse dictionary, so later code and saved
            // configuration see the original column names again.
            RenameFilterOperations(SPListDataHelper.GetTransformDictionary(true, Columns));
            return query;
        }

        /// <summary>
        /// Gets all SharePoint lists of the configured site
        /// </summary>
        /// <returns>IList<KeyValuePair<string, string>></returns>
        public IList<KeyValuePair<string, string>> GetSPLists()
        {
            // Collects (title, ID) pairs of the lists in the configured web that the current user
            // may view. Errors are logged, never thrown, so callers get whatever was collected,
            // possibly an empty list.
            List<KeyValuePair<string, string>> SPLists = new List<KeyValuePair<string, string>>();
            try
            {
                //Get web and site IDs from configuration
                Guid siteGuid = !string.IsNullOrEmpty(Configuration.SPListConfiguration.ListSiteCollectionId) ? new Guid(Configuration.SPListConfiguration.ListSiteCollectionId) : Guid.Empty;
                // Blank IDs become Guid.Empty. These GUIDs are only used by the DifferentSite
                // case, and a malformed ID string throws here and is caught by the outer handler.
                Guid webGuid = !string.IsNullOrEmpty(Configuration.SPListConfiguration.ListSubSiteId) ? new Guid(Configuration.SPListConfiguration.ListSubSiteId) : Guid.Empty;
                // Under elevated privileges the site and web are opened with the elevated account.
                // For that reason each list's permission is checked explicitly against the
                // resolved current user below.
                SPSecurity.RunWithElevatedPrivileges(delegate()
                {
                    SPSite viewOnlySite = null;
                    SPWeb viewOnlyWeb = null;
                    // If ListLocation is none of these three cases, both objects stay null, the
                    // loop below throws, and the outer catch logs it, so an empty list is
                    // returned.
                    switch (Configuration.SPListConfiguration.ListLocation)
                    {
                        case SPListLocation.Url:
                            viewOnlySite = new SPSite(Configuration.SPListConfiguration.ListUrl);
                            viewOnlyWeb = viewOnlySite.OpenWeb();
                            break;

                        case SPListLocation.CurrentSite:
                            // The current site is reopened by its ID inside the elevated delegate,
                            // so the new SPSite carries the elevated identity rather than the
                            // request context's.
                            viewOnlySite = new SPSite(SPContext.Current.Site.ID);
                            viewOnlyWeb = viewOnlySite.OpenWeb(SPContext.Current.Web.ID);
                            break;

                        case SPListLocation.DifferentSite:
                            viewOnlySite = new SPSite(siteGuid);
                            viewOnlyWeb = viewOnlySite.AllWebs[webGuid];
                            break;
                    }

                    // The user is resolved again for every list. The context login name is
                    // converted according to the web application's claims setting and looked up in
                    // the target web's SiteUsers, falling back to the context user when that
                    // lookup throws.
                    foreach (SPList list in viewOnlyWeb.Lists)
                    {
                        //Get Current user
                        SPUser currentUser = SPContext.Current.Web.CurrentUser;
                        string tempLoginName = SPContext.Current.Web.CurrentUser.LoginName;
                        try
                        {
                            tempLoginName = SharePointUtils.GetModifiedLoginName(SPContext.Current.Web.CurrentUser.LoginName, viewOnlySite.WebApplication.UseClaimsAuthentication);
                            currentUser = viewOnlyWeb.SiteUsers[tempLoginName];
                        }
                        catch (Exception)
                        {
                            currentUser = SPContext.Current.Web.CurrentUser;
                        }

                        try
                        {
                            // Only lists that are not hidden and on which the resolved user has
                            // ViewListItems are added. A failure on one list is logged and the
                            // loop continues with the next one.
                            if (list.DoesUserHavePermissions(currentUser, SPBasePermissions.ViewListItems) && list.Hidden == false)
                            {
                                SPLists.Add(new KeyValuePair<string, string>(list.Title, list.ID.ToString()));
                            }
                        }
                        catch (Exception ex)
                        {
                            DataSourceLogHelper.LogException(Configuration.DataSourceUniqueKey, ex);
                        }
                    }
                    // The web and site opened in this delegate are released here, after the loop
                    // has finished with them.
                    viewOnlyWeb.Dispose();
                    viewOnlySite.Dispose();
                });
            }
            catch (Exception ex)
            {
                DataSourceLogHelper.LogException(Configuration.DataSourceUniqueKey, ex);
            }

            return SPLists;
        }

        /// <summary>
        /// Gets data(items) from the given folder
        /// </summary>
        /// <param name="folderUrl">Folder Url</param>
        /// <param name="getDataRecursive">Flag for recursive fetch</param>
        /// <returns></returns>
        public DataTable GetDataFromFolder(string folderUrl, string getDataRecursive)
        {
            DataTable returnDataTable = null;
            bool externalListHasDateTimeField = false;
            SPWeb web1 = null;
            SPObjects spObjects = null;
            try
            {
                // ListId must parse as a GUID. Otherwise the exception is caught below, logged,
                // and null is returned.
                var spListGuid = new Guid(this.Configuration.SPListConfiguration.ListId);
                // This SPObjects constructor takes the folder URL and recursion flag from the
                // arguments, and its FolderUrl and GetDataRecursive values are used when the
                // folder is applied below.
                spObjects = new SPObjects(Configuration.SPListConfiguration, folderUrl, getDataRecursive);
                web1 = spObjects.SPWeb;

                var spList = web1.Lists[spListGuid];

                var query = new SPQuery();

                // Limits the fetched fields to the selected ones. An empty string, when grouping
                // is on or nothing is selected, leaves ViewFields unrestricted.
                var viewFields = this.GetViewFields();
                query.ViewFields = viewFields;

                // When the configured view exists in the list, only its Query (Where and OrderBy)
                // is reused together with the selected view fields. Unlike GetDataFromStorage, the
                // view's row limit and scope are not copied here.
                if (!string.IsNullOrEmpty(Configuration.SPListConfiguration.ListViewId) && spList.Views.Contains(new Guid(Configuration.SPListConfiguration.ListViewId)))
                {
                    var listQuery = new SPQuery() { Query = spList.Views[new Guid(Configuration.SPListConfiguration.ListViewId)].Query, ViewFields = viewFields };
                    BuildQueryWithFolder(web1, spObjects.FolderUrl, spObjects.GetDataRecursive, ref listQuery);
                    query = listQuery;
                }
                else
                {
                    BuildQueryWithFolder(web1, spObjects.FolderUrl, spObjects.GetDataRecursive, ref query);
                }

                if (externalListHasDateTimeField == false || !SPListDataHelper.ExternalListHasDateTimeField(spList))
                {
                    returnDataTable = spObjects.GetDataTableForCurrentUser(spListGuid, query, 0, this.Columns);
                }
                // A null table from SPObjects is treated as "no records". The view fields and the
                // CAML text go into the inner exception so the log shows what was queried.
                if (returnDataTable == null)
                {
                    var detailedExceptionText = "View fields: " + query.ViewFields + Environment.NewLine + "Filter query: " + query.Query;
                    throw new WeltetiaDataSourceException(DataSourceLocalizationSettings.CommonStrings.GetLocalizedCommonString("Exception_NoRecordsFound"), new Exception(detailedExceptionText));
                }
            }
            catch (Exception ex)
            {
                // Every failure, including the no-records case, is logged and null is returned, so
                // callers of this method must check for null rather than catch exceptions.
                DataSourceLogHelper.LogException(Configuration.DataSourceUniqueKey, ex);
                return returnDataTable;
            }
            finally
            {
                // Both the web taken from spObjects and spObjects itself are disposed
                // unconditionally here, whether the method succeeded or failed.
                if (web1 != null)
                {
                    web1.Dispose();
                }
                web1 = null;
                if (spObjects != null)
                {
                    spObjects.Dispose();
                }
                spObjects = null;
            }

            return returnDataTable;
        }

        /// <summary>
        /// Gets the whole folder tree starting from the root folder of list.
        /// </summary>
        /// <returns>WebFolder</returns>
        public WebFolder GetWebFolder()
        {
            // The GUIDs are parsed before the try block, so a malformed or absent ListId or a
            // malformed site or web ID throws a raw FormatException or ArgumentNullException that
            // is not wrapped in the localized exception.
            Guid webGuid = !string.IsNullOrEmpty(Configuration.SPListConfiguration.ListSubSiteId) ? new Guid(Configuration.SPListConfiguration.ListSubSiteId) : Guid.Empty;
            Guid siteGuid = !string.IsNullOrEmpty(Configuration.SPListConfiguration.ListSiteCollectionId) ? new Guid(Configuration.SPListConfiguration.ListSiteCollectionId) : Guid.Empty;
            var spListGuid = new Guid(Configuration.SPListConfiguration.ListId);

            WebFolder folderWebpart = null;
            SPSite site = null;
            SPWeb web = null;
            SPUserToken token = null;
            try
            {
                // Url and CurrentSite are opened as the calling user. Only DifferentSite is opened
                // under elevated privileges, and those objects are replaced further down.
                switch (Configuration.SPListConfiguration.ListLocation)
                {
                    case SPListLocation.Url:
                        site = new SPSite(Configuration.SPListConfiguration.ListUrl);
                        web = site.OpenWeb();
                        break;

                    case SPListLocation.CurrentSite:
                        site = new SPSite(SPContext.Current.Site.ID);
                        web = site.OpenWeb(SPContext.Current.Web.ID);
                        break;

                    case SPListLocation.DifferentSite:
                        SPSecurity.RunWithElevatedPrivileges(delegate()
                        {
                            site = new SPSite(siteGuid);
                            web = site.AllWebs[webGuid];
                        });
                        break;
                }

                //Get Current user
                SPUser currentUser = SPContext.Current.Web.CurrentUser;
                // Starts from the lowercased context login name. If the claims-aware conversion
                // and SiteUsers lookup succeed, both the login name and the user object are
                // replaced.
                string tempLoginName = SPContext.Current.Web.CurrentUser.LoginName.ToLower();
                try
                {
                    tempLoginName = SharePointUtils.GetModifiedLoginName(SPContext.Current.Web.CurrentUser.LoginName, site.WebApplication.UseClaimsAuthentication);
                    currentUser = web.SiteUsers[tempLoginName];
                }
                catch (Exception)
                {
                    currentUser = SPContext.Current.Web.CurrentUser;
                }

                //To make sure all users will have list structure access
                if (Configuration.SPListConfiguration.ListLocation == SPListLocation.DifferentSite)
                {
                    // For another site collection, the resolved user's token is read from AllUsers
                    // under elevation, the elevated objects are disposed, and the site is reopened
                    // with that token. The list and folders are then read as that user rather than
                    // as the elevated account. If the login name is not in AllUsers, the lookup
                    // throws and the catch below wraps it.
                    SPSecurity.RunWithElevatedPrivileges(delegate()
                    {
                        token = web.AllUsers[tempLoginName].UserToken;
                    });

                    if(web!=null)
                        web.Dispose();
                    if (site != null)
                        site.Dispose();

                    site = new SPSite(siteGuid, token);
                    web = site.OpenWeb(webGuid);
                }

                SPList list = web.Lists[spListGuid];

                // Without Open permission on the list, no tree is built and the method returns
                // null.
                if (list.DoesUserHavePermissions(currentUser, SPBasePermissions.Open))
                {
                    folderWebpart = new WebFolder(list.RootFolder, true);
                    // Breadth-first walk with a queue. Each dequeued folder gets its subfolders as
                    // children, and those children are queued in turn. Subfolders named "Item" or
                    // "Attachments", compared case-insensitively, are skipped along with
                    // everything under them. Example: root holding A and Attachments, where A
                    // holds B, gives root.children = [A] and A.children = [B].
                    var tree = new Queue<WebFolder>();
                    tree.Enqueue(folderWebpart);
                    while (tree.Count > 0)
                    {
                        WebFolder treeObject = tree.Dequeue();
                        foreach (SPFolder subFolder in treeObject.GetFolder().SubFolders)
                        {
                            if (!subFolder.Name.Equals("Item", StringComparison.OrdinalIgnoreCase) && !subFolder.Name.Equals("Attachments", StringComparison.OrdinalIgnoreCase))
                            {
                                var folder = new WebFolder(subFolder);
                                treeObject.children.Add(folder);
                                tree.Enqueue(folder);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure while opening or walking the list is rethrown as a localized
                // exception, with the original as inner exception.
                throw new WeltetiaDataSourceException(DataSourceLocalizationSettings.CommonStrings.GetLocalizedCommonString("Exception_UnaletoFetchFolderFromList"), ex);
            }
            finally
            {
                // Disposes whichever site and web are current at this point, which for
                // DifferentSite are the token-based ones opened last.
                if (site != null)
                    site.Dispose();
                if (web != null)
                    web.Dispose();
            }

            return folderWebpart;
        }

        /// <summary>
        /// Returns the filter query of given view id
        /// </summary>
        /// <param name="viewID">Guid of the view</param>
        /// <returns></returns>
        public string GetViewQuery(string viewID, string listGuid)
        {
            // Classifies the list and view for the caller. The result is "external",
            // "nochildfolder", the view's Where element as XML, "recursive", or an empty string. A
            // non-empty listGuid argument overrides the configured ListId.
            Guid listID;
            string filterQuery = string.Empty;
            Guid webGuid = !string.IsNullOrEmpty(Configuration.SPListConfiguration.ListSubSiteId) ? new Guid(Configuration.SPListConfiguration.ListSubSiteId) : Guid.Empty;
            Guid siteGuid = !string.IsNullOrEmpty(Configuration.SPListConfiguration.ListSiteCollectionId) ? new Guid(Configuration.SPListConfiguration.ListSiteCollectionId) : Guid.Empty;

            if (!string.IsNullOrEmpty(listGuid))
            {
                listID = new Guid(listGuid);
            }
            else
            {
                listID = new Guid(this.Configuration.SPListConfiguration.ListId);
            }
            // Unlike the other lookups, the permission check in this delegate uses the context
            // user directly rather than a user resolved in the target web. Exceptions raised
            // inside the delegate propagate to the caller after the finally block disposes the
            // objects.
            SPSecurity.RunWithElevatedPrivileges(delegate()
            {
                SPSite viewOnlySite = null;
                SPWeb viewOnlyWeb = null;

                switch (Configuration.SPListConfiguration.ListLocation)
                {
                    case SPListLocation.Url:
                        viewOnlySite = new SPSite(Configuration.SPListConfiguration.ListUrl);
                        viewOnlyWeb = viewOnlySite.OpenWeb();
                        break;

                    case SPListLocation.CurrentSite:
                        viewOnlySite = new SPSite(SPContext.Current.Site.ID);
                        viewOnlyWeb = viewOnlySite.OpenWeb(SPContext.Current.Web.ID);
                        break;

                    case SPListLocation.DifferentSite:
                        viewOnlySite = new SPSite(siteGuid);
                        viewOnlyWeb = viewOnlySite.AllWebs[webGuid];
                        break;
                }

                try
                {
                SPList list = viewOnlyWeb.Lists[listID];
                // Folder detection is skipped for external lists, because the external case is
                // returned first anyway.
                var externalList = SharePointUtils.IsExternalList(list);
                bool listHasFolder = false;
                if (!externalList)
                {
                    listHasFolder = list.ListHasFolder();
                }

                if (list.DoesUserHavePermissions(SPContext.Current.Web.CurrentUser, SPBasePermissions.Open))
                {
                    // Order of precedence: external list, then list without folders, then
                    // view-based classification. A list the user cannot open gives the empty
                    // string.
                    if (externalList)
                    {
                        filterQuery = "external";
                    }
                    else if (!listHasFolder)
                    {
                        filterQuery = "nochildfolder";
                    }
                    else if (!string.IsNullOrEmpty(viewID))
                    {
                        // viewID must be a GUID of a view in this list. Otherwise the exception
                        // leaves the method after disposal.
                        var guidViewId = new Guid(viewID);
                        SPView view = list.Views[guidViewId];
                        if (!string.IsNullOrEmpty(view.Query))
                        {
                            // View queries are fragments with sibling elements such as Where and
                            // OrderBy, so they are wrapped in a temporary root to parse as one XML
                            // element.
                            var xmlElem = XElement.Parse("<SPViewQuery>" + view.Query + "</SPViewQuery>");
                            if (xmlElem.Descendants("Where").Count() > 0)
                            {
                                // Returns the Where element itself, tags included and without
                                // formatting whitespace, not only its inner XML.
                                filterQuery = xmlElem.Element("Where").ToString(SaveOptions.DisableFormatting);
                            }
                        }
                        else
                        {
                            // A view with no query is checked for a Scope attribute in its
                            // PropertiesXml. Any value starting with "Recursive", such as
                            // "Recursive" or "RecursiveAll", yields "recursive".
                            if (!string.IsNullOrEmpty(view.PropertiesXml))
                            {
                                var xmlElem = XElement.Parse(view.PropertiesXml);
                                if (xmlElem.Attributes().Any(attr => attr.Name.ToString().Trim().Equals("scope", StringComparison.OrdinalIgnoreCase)))
                                {
                                    if (xmlElem.Attributes().First(x => x.Name.ToString().Trim().Equals("scope", StringComparison.OrdinalIgnoreCase)).Value.StartsWith("Recursive", StringComparison.OrdinalIgnoreCase))
                                    {
                                        filterQuery = "recursive";
                                    }
                                }
                            }
                        }
                    }
                }
                }
                finally
                {
                    if (viewOnlyWeb != null)
                        viewOnlyWeb.Dispose();
                    if (viewOnlySite != null)
                        viewOnlySite.Dispose();
                }
            });

            // Trimmed so that formatting whitespace is not part of the returned string.
            return filterQuery.Trim();
        }

        /// <summary>
        /// Returns the view fields to get only the correctly selected fields in the preview.
        /// </summary>
        /// <returns>string</returns>
        public string GetViewFields()
        {
            // Grouping gets no ViewFields restriction, so the query returns the list's default
            // field set instead of only the selected fields.
            if (Configuration.IsGroupingEnabled())
            {
                return string.Empty;
            }
            if (Configuration.SelectedFields == null || Configuration.SelectedFields.Count == 0)
            {
                return string.Empty;
            }
            else
            {
                StringBuilder sb = new StringBuilder();
                // Each selected name is mapped through the transform dictionary and left unchanged
                // when absent from it. The "Attachment(s)" label is mapped as "Attachments".
                // Example: SelectedFields ["Title", "Attachment(s)"] gives a FieldRef for the
                // mapped Title name followed by one for Attachments.
                IDictionary<string, string> changes = SPListDataHelper.GetTransformDictionary(false, Columns);
                if (changes != null)
                {
                    foreach (string fld in Configuration.SelectedFields)
                    {
                        if (fld.Equals("Attachment(s)"))
                        {
                            sb.Append(JohnHolliday.Caml.Net.CAML.FieldRef(changes.ContainsKey("Attachments") ? changes["Attachments"] : "Attachments"));
                        }
                        else
                        {
                            sb.Append(JohnHolliday.Caml.Net.CAML.FieldRef(changes.ContainsKey(fld) ? changes[fld] : fld));
                        }
                    }
                }
                else
                {
                    foreach (string fld in Configuration.SelectedFields)
                    {
                        sb.Append(JohnHolliday.Caml.Net.CAML.FieldRef(fld));
                    }
                }
                // The result is a plain run of FieldRef elements with no enclosing ViewFields
                // element. BuildDataTable parses it in that same form.
                return sb.ToString();
            }
        }

        /// <summary>
        /// Get List of the views in the list
        /// </summary>
        /// <returns>IList<KeyValuePair<string, string>></returns>
        public IList<KeyValuePair<string, string>> GetSPListViews()
        {
            // Returns (title, ID) pairs of the non-hidden views of the configured list. Exceptions
            // are not caught and reach the caller once the site and web are disposed.
            List<KeyValuePair<string, string>> views = new List<KeyValuePair<string, string>>();
            Guid webGuid = !string.IsNullOrEmpty(Configuration.SPListConfiguration.ListSubSiteId) ? new Guid(Configuration.SPListConfiguration.ListSubSiteId) : Guid.Empty;
            Guid siteGuid = !string.IsNullOrEmpty(Configuration.SPListConfiguration.ListSiteCollectionId) ? new Guid(Configuration.SPListConfiguration.ListSiteCollectionId) : Guid.Empty;
            var listID = new Guid(Configuration.SPListConfiguration.ListId);
            SPSecurity.RunWithElevatedPrivileges(delegate()
            {
                SPSite viewOnlySite = null;
                SPWeb viewOnlyWeb = null;

                switch (Configuration.SPListConfiguration.ListLocation)
                {
                    case SPListLocation.Url:
                        viewOnlySite = new SPSite(Configuration.SPListConfiguration.ListUrl);
                        viewOnlyWeb = viewOnlySite.OpenWeb();
                        break;

                    case SPListLocation.CurrentSite:
                        viewOnlySite = new SPSite(SPContext.Current.Site.ID);
                        viewOnlyWeb = viewOnlySite.OpenWeb(SPContext.Current.Web.ID);
                        break;

                    case SPListLocation.DifferentSite:
                        viewOnlySite = new SPSite(siteGuid);
                        viewOnlyWeb = viewOnlySite.AllWebs[webGuid];
                        break;
                }
                try
                {
                SPList list = viewOnlyWeb.Lists[listID];

                //Get Current user
                SPUser currentUser = SPContext.Current.Web.CurrentUser;
                string tempLoginName = SPContext.Current.Web.CurrentUser.LoginName.ToLower();
                try
                {
                    tempLoginName = SharePointUtils.GetModifiedLoginName(SPContext.Current.Web.CurrentUser.LoginName, viewOnlySite.WebApplication.UseClaimsAuthentication);
                    currentUser = viewOnlyWeb.SiteUsers[tempLoginName];
                }
                catch (Exception)
                {
                    currentUser = SPContext.Current.Web.CurrentUser;
                }

                if (list.DoesUserHavePermissions(currentUser, SPBasePermissions.Open))
                {
                    // The "(None)" entry with an empty ID always comes first, but only when the
                    // user may open the list. Without that permission the result is an empty list.
                    views.Add(new KeyValuePair<string, string>("(None)", string.Empty));

                    foreach (SPView view in list.Views)
                    {
                        if (view.Hidden == false)
                        {
                            views.Add(new KeyValuePair<string, string>(view.Title, view.ID.ToString()));
                        }
                    }
                }

                }
                finally
                {
                    if (viewOnlyWeb != null)
                        viewOnlyWeb.Dispose();
                    if (viewOnlySite != null)
                        viewOnlySite.Dispose();
                }
            });

            return views;
        }

        /// <summary>
        /// Returns datatable with data stored in Sharepoint list
        /// </summary>
        /// <returns></returns>
        private DataTable GetDataFromStorage(DataPreviewConfiguration previewConfiguration, IList<ConsumedConnectionInformation> consumedConnection, int TotalRecordToRead)
        {
            // The central data path: build the query, fetch rows through SPObjects, then group or
            // trim in memory. Every exception is logged and rethrown.
            DataTable returnTable = null;

            string folderUrl = string.Empty;
            string getDataRecursive = string.Empty;
            SPWeb web = null;
            SPObjects spObjects = null;
            try
            {
                // This SPObjects constructor takes only the configuration, so the folder URL and
                // recursion flag come from there.
                var spListGuid = new Guid(Configuration.SPListConfiguration.ListId);
                spObjects = new SPObjects(Configuration.SPListConfiguration);
                web = spObjects.SPWeb;
                folderUrl = spObjects.FolderUrl;
                getDataRecursive = spObjects.GetDataRecursive;

                var spList = web.Lists[spListGuid];

                bool externalList = SharePointUtils.IsExternalList(spList);
                SPQuery query = new SPQuery();
                //get the fields
                var viewFields = previewConfiguration.IncludeFilters ? GetViewFields() : string.Empty;
                // View fields are limited to the selection only when filters are included.
                // Otherwise every field is fetched.
                query.ViewFields = viewFields;

                //Define View
                SPView spView = null;

                // A configured view that still exists contributes its row limit, only when the
                // view is not paged, and its Scope attribute as ViewAttributes. A folder applied
                // later can overwrite that scope.
                if (!string.IsNullOrEmpty(Configuration.SPListConfiguration.ListViewId) && spList.Views.Contains(new Guid(Configuration.SPListConfiguration.ListViewId)))
                {
                    spView = spList.Views[new Guid(Configuration.SPListConfiguration.ListViewId)];

                    if (spView.Paged == false)
                    {
                        query.RowLimit = spView.RowLimit;
                    }

                    var viewScope = GetViewScope(spView);
                    if (!string.IsNullOrEmpty(viewScope))
                    {
                        query.ViewAttributes = viewScope;
                    }
                }

                //Build filters
                if (Configuration.FilterOperations != null && previewConfiguration.IncludeFilters == true)
                {
                    // The provider receives the list's field collection before the filter
                    // operations are turned into CAML.
                    _operationProvider.Fields = spList.Fields;
                    string strQuery = BuildFilterQuery();

                    // A "[me]" user value is replaced by the current user's ID and the FieldRef is
                    // switched to lookup-ID comparison.
                    if (!string.IsNullOrEmpty(strQuery) && strQuery.Contains("<Value Type=\"User\">[me]</Value>"))
                    {
                        strQuery = this.ApplyMeFilter(strQuery);
                    }

                    string orderQuery = string.Empty;
                    if (spView != null)
                    {
                        // With a view, the view's Where (with its own "[me]" tokens resolved) is
                        // ANDed with the configured filter, and the view's OrderBy is returned
                        // separately.
                        strQuery = this.BuildFilterQueryWithView(spView, strQuery, out orderQuery);
                    }

                    // The query is rebuilt from scratch as a Where element plus an optional
                    // OrderBy, so nothing from the view's raw Query is kept beyond what was merged
                    // above.
                    query.Query = string.Empty;
                    if (!string.IsNullOrEmpty(strQuery))
                    {
                        query.Query = JohnHolliday.Caml.Net.CAML.Where(strQuery);
                    }
                    if (!string.IsNullOrEmpty(orderQuery))
                    {
                        query.Query += JohnHolliday.Caml.Net.CAML.OrderBy(orderQuery);
                    }
                }
                else if (spView != null && !string.IsNullOrEmpty(spView.Query))
                {
                    // Without filters the view's Query is used verbatim, including any GroupBy or
                    // other elements it holds.
                    query.Query = spView.Query;
                }

                //Apply caml filter from data consumer                
                query.Query = ModifyListQueryForCosumers(query.Query, spList.Fields, consumedConnection);

                //get the data
                BuildQueryWithFolder(web, folderUrl, getDataRecursive, ref query);
                // External lists with a DateTime field take a separate path. The raw items are
                // turned into a table by BuildDataTable and the columns are renamed with the
                // reverse transform dictionary. All other lists get a table from
                // GetDataTableForCurrentUser.
                if (externalList && SPListDataHelper.ExternalListHasDateTimeField(spList))
                {
                    var results = spObjects.GetDataTableForExternalList(spListGuid, query, TotalRecordToRead);
                    returnTable = BuildDataTable(results, viewFields);
                    returnTable.RenameDataTableColumns(SPListDataHelper.GetTransformDictionary(true, this.Columns));
                }
                else
                {
                    returnTable = spObjects.GetDataTableForCurrentUser(spListGuid, query, TotalRecordToRead, this.Columns);
                }

                // A null result is reported as "no records found", with the view fields and query
                // text attached for the log.
                if (returnTable == null)
                {
                    var detailedExceptionText = "View fields: " + query.ViewFields + Environment.NewLine + "Filter query: " + query.Query;
                    throw new WeltetiaDataSourceException(DataSourceLocalizationSettings.CommonStrings.GetLocalizedCommonString("Exception_NoRecordsFound"), new Exception(detailedExceptionText));
                }

                //apply grouping
                IEnumerable<DataRow> intResult = returnTable.AsEnumerable();
                DataTable groupTable = null;

                // The normalized columns supply the group schema and the captions of the copied
                // table. This call opens the list again each time.
                var columns = GetColumns(true);
                // Grouping runs only when the preview asks for it and the configuration enables
                // it. Date parts are formatted first, the schema is built next, and then exactly
                // one of pivot, aggregate-only or plain grouping fills groupTable.
                if (previewConfiguration.IncludeGrouping && Configuration.IsGroupingEnabled())
                {
                    IEnumerable<string> aggregatedColumnNames = null;
                    intResult = DataTableBasedDataSource.FormatDataForDateParts(intResult, Configuration.GroupOperation);
                    groupTable = DataTableBasedDataSource.GetGroupTableSchema(intResult, columns, Configuration.GroupOperation, ref aggregatedColumnNames);
                    
                    if (Configuration.IsPivotingEnabled())
                    {
                        DataTableOperations.PivotData(intResult, columns, Configuration.GroupOperation, aggregatedColumnNames, ref groupTable);
                    }
                    else if (Configuration.IsAggregateOnly())
                    {
                        DataTableOperations.AggregateData(intResult, Configuration.GroupOperation, ref groupTable);
                    }
                    else
                    {
                        DataTableOperations.GroupData(intResult, Configuration.GroupOperation, ref groupTable);
                    }

                    //Apply the sorting
                    if (previewConfiguration.IncludeSorting)
                    {
                        // After grouping, sorting and top values each run on the grouped rows,
                        // sorting first.
                        groupTable = DataTableOperations.SortData(groupTable, Configuration.SortOperations);
                    }

                    //Apply top values operation
                    if (previewConfiguration.IncludeTopOperation)
                    {
                        groupTable = DataTableOperations.GetTopData(groupTable, Configuration.TopOperation);
                    }

                    returnTable = groupTable;
                }
                else
                {
                    // Without sorting, top values are taken directly from the rows in query order.
                    // With a count format, TopValue 25 keeps the first 25 rows. With a percentage
                    // format, the count comes from Utils.GetPercentageValue using the row total
                    // and TopValue. A null TopOperation, the None format or a non-positive value
                    // keeps all rows.
                    if (previewConfiguration.IncludeSorting == false && previewConfiguration.IncludeTopOperation)
                    {
                        if (Configuration.TopOperation != null)
                        {
                            if (Configuration.TopOperation.TopFormat != TopValueFormat.None)
                            {
                                if (Configuration.TopOperation.TopValue > 0)
                                {
                                    int topCount = Configuration.TopOperation.TopValue;
                                    if (Configuration.TopOperation.TopFormat == TopValueFormat.Percentage)
                                    {
                                        topCount = Weltetia.Common.Utils.Utils.GetPercentageValue(intResult.Count(), Configuration.TopOperation.TopValue);
                                    }

                                    intResult = intResult.Take(topCount);
                                }
                            }
                        }
                    }
                    // Copies the rows into a new table, using the normalized columns for names and
                    // captions.
                    groupTable = intResult.CopyToDataTableWithColumnCaption(columns);

                    // With sorting, top values are applied after the sort, so they select the
                    // first N rows of the sorted order.
                    if (previewConfiguration.IncludeSorting)
                    {
                        groupTable = DataTableOperations.SortData(groupTable, Configuration.SortOperations);
                        if (previewConfiguration.IncludeTopOperation)
                        {
                            groupTable = DataTableOperations.GetTopData(groupTable, Configuration.TopOperation);
                        }
                    }

                    // Adds "ID" to the configured selection in place, so the ID column survives
                    // the trimming below. It also stays in the configuration for later
                    // GetViewFields calls.
                    if (Configuration.SelectedFields != null && !Configuration.SelectedFields.Contains("ID"))
                    {
                        Configuration.SelectedFields.Add("ID");
                    }

                    if (previewConfiguration.IncludeSelectedFieldsOnly)
                    {
                        groupTable = DataTableOperations.RemoveNotSelectedColumns(groupTable, Configuration.SelectedFields);
                    }
                }

                // Both branches leave their result in groupTable, and that is what the method
                // returns.
                returnTable = groupTable;
            }
            catch (Exception ex)
            {
                DataSourceLogHelper.LogException(Configuration.DataSourceUniqueKey, ex);
                // Rethrown with a bare throw after logging, so the original stack trace is kept.
                throw;
            }
            finally
            {
                // The web and SPObjects are disposed only when SPObjects reports DisposeRequired.
                // Otherwise they are left open for their owner.
                if (spObjects != null && spObjects.DisposeRequired)
                {
                    if (web != null)
                    {
                        web.Dispose();
                    }
                    spObjects.Dispose();
                    web = null;
                    spObjects = null;
                }
            }

            return returnTable;
        }

        /// <summary>
        /// Returns the view's Scope attribute as a ViewAttributes string, matching the attribute
        /// name case-insensitively after trimming. Example: Scope="Recursive" becomes
        /// "Scope='Recursive'". A view without a Scope attribute gives an empty string.
        /// </summary>
        private string GetViewScope(SPView view)
        {
            var xmlElem = XElement.Parse(view.PropertiesXml);
            var flag = xmlElem.Attributes().Any(attr => attr.Name.ToString().Trim().Equals("scope", StringComparison.OrdinalIgnoreCase));
            if (flag)
            {
                return "Scope='" + xmlElem.Attributes().First(x => x.Name.ToString().Trim().Equals("scope", StringComparison.OrdinalIgnoreCase)).Value.Trim() + "'";
            }
            return string.Empty;
        }

        /// <summary>
        /// Resolves the view's [Me] comparisons. If the view has a non-empty Where, it is rewritten
        /// by ApplyMeFilterForAllNodes and the OrderBy is re-appended, so only those two elements
        /// remain in the result. Otherwise view.Query is returned unchanged.
        /// </summary>
        private string ApplyMeFilter(SPView view)
        {
            string queryString = view.Query;
            XmlDocument viewQuery = new XmlDocument();
            // No XmlResolver is set, so no external entities or DTDs are resolved while the view
            // query is loaded.
            viewQuery.XmlResolver = null;
            viewQuery.LoadXml("<Query>" + queryString + "</Query>");
            XmlElement filter = (XmlElement)viewQuery.SelectSingleNode("//Where");
            if (filter != null && filter.ChildNodes.Count > 0)
            {
                XmlElement orderby = (XmlElement)viewQuery.SelectSingleNode("//OrderBy");
                queryString = this.ApplyMeFilterForAllNodes(filter, viewQuery);
                queryString = orderby == null ? queryString : queryString + JohnHolliday.Caml.Net.CAML.OrderBy(orderby.InnerXml);
            }

            return queryString;
        }

        /// <summary>
        /// Replaces each Value with Type="User" and text "[me]" (compared case-insensitively) by
        /// the current user's numeric ID, and adds LookupId="True" to the first FieldRef under the
        /// same parent. Example: Eq on AssignedTo with [me] and user ID 7 becomes Eq on AssignedTo
        /// with LookupId="True" and Value Type="User" 7. The temporary Root wrapper is dropped by
        /// InnerXml.
        /// </summary>
        private string ApplyMeFilter(string filterQuery)
        {
            var xmlDoc = XElement.Parse("<Root>" + filterQuery + "</Root>");
            foreach (var element in xmlDoc.Descendants("Value").Where(node => node.Attribute("Type").Value.Equals("User") && node.Value.Equals("[me]", StringComparison.OrdinalIgnoreCase)))
            {
                element.Value = SPContext.Current.Web.CurrentUser.ID.ToString();
                //Add a LookupId attribute in the parent
                element.Parent.Descendants("FieldRef").First().Add(new XAttribute("LookupId", "True"));
            }

            return xmlDoc.InnerXml();
        }

        /// <summary>
        /// Walks the Where tree recursively and edits the shared XmlDocument in place. Only the
        /// top-level call's return value is used, and nested calls are run only for their side
        /// effects on the document.
        /// </summary>
        private string ApplyMeFilterForAllNodes(XmlElement filter, XmlDocument viewQuery)
        {
            //checking if current node is where element.
            if (filter.ChildNodes.Count > 0 && (filter.ChildNodes[0].NodeType != XmlNodeType.Element))
            {
                // If the first child is not an element, such as text, the element is returned
                // unchanged inside Where tags.
                return @"<Where>" + filter.InnerXml + @"</Where>";
            }

            foreach (XmlElement childNode in filter)
            {
                if (childNode.ChildNodes.Count > 0)
                {
                    ApplyMeFilterForAllNodes(childNode, viewQuery);
                }

                // Only comparison elements are rewritten. And and Or elements are only recursed
                // into, through the call above.
                bool processNode = false;
                switch (childNode.Name)
                {
                    case "Eq":
                        processNode = true;
                        break;

                    case "Neq":
                        processNode = true;
                        break;

                    case "Gt":
                        processNode = true;
                        break;

                    case "Geq":
                        processNode = true;
                        break;

                    case "Lt":
                        processNode = true;
                        break;

                    case "Leq":
                        processNode = true;
                        break;

                    case "Contains":
                        processNode = true;
                        break;

                    case "Last":
                        processNode = true;
                        break;

                    case "Current":
                        processNode = true;
                        break;

                    case "Range":
                        processNode = true;
                        break;
                }

                // Matches the CAML form of [Me] in a view, a Value of Type Integer holding a
                // UserID element of Type Integer, as the second child of the comparison.
                if (processNode && childNode.ChildNodes[1].Name.Equals("Value") && childNode.ChildNodes[1].Attributes["Type"].Value.Equals("Integer")
                       && childNode.ChildNodes[1].ChildNodes.Count > 0 && childNode.ChildNodes[1].ChildNodes[0].Name.Equals("UserID") && childNode.ChildNodes[1].ChildNodes[0].Attributes["Type"].Value.Equals("Integer"))
                {
                    // The FieldRef gets LookupId="True" so the comparison uses the user's ID. The
                    // Value is cleared of its attributes and children, retyped as User, and given
                    // the current user's ID as text, e.g. user 12 gives Value Type="User" 12.
                    XmlAttribute newAttr = viewQuery.CreateAttribute("LookupId");
                    newAttr.Value = "True";
                    childNode.ChildNodes[0].Attributes.Append(newAttr);

                    childNode.ChildNodes[1].RemoveAll();
                    newAttr = viewQuery.CreateAttribute("Type");
                    newAttr.Value = "User";
                    childNode.ChildNodes[1].Attributes.Append(newAttr);
                    childNode.ChildNodes[1].InnerText = SPContext.Current.Web.CurrentUser.ID.ToString();
                }
            }

            // Wraps the (possibly modified) children of the element passed in with Where tags. For
            // the top-level Where this is the rewritten filter.
            return @"<Where>" + filter.InnerXml + @"</Where>";
        }

        /// <summary>
        /// Creates a data table based on list Items
        /// </summary>
        /// <param name="tmpResult">SPListItemCollection</param>
        /// <param name="viewFields">Filtered View Fields</param>
        /// <returns>DataTable</returns>
        private DataTable BuildDataTable(SPListItemCollection tmpResult, string viewFields)
        {
            // Builds the table column by column from the list's fields, keeping only fields whose
            // internal name is among the wanted columns, and fills rows through the
            // FormatDataTable extension.
            DataTable returnTable = new DataTable();
            SPFieldCollection fields = tmpResult.Fields;

            IDictionary<string, Type> columns;
            if (string.IsNullOrEmpty(viewFields))
            {
                columns = GetColumns(true).GetColumnsAsDictionary();
            }
            else
            {
                // Reads the Name attributes of the FieldRef run produced by GetViewFields.
                // Example: FieldRefs for Title and Amount give ["Title", "Amount"], and only
                // normalized columns with those names are kept.
                List<string> viewFieldsColumns = XElement.Parse("<Root>" + viewFields + "</Root>").Descendants("FieldRef").Attributes("Name").Select(x => x.Value).ToList();
                columns = GetColumns(true).GetColumnsAsDictionary().Where(x => viewFieldsColumns.Contains(x.Key)).ToDictionary(x => x.Key, x => x.Value);
            }

            foreach (SPField field in fields)
            {
                if (columns.Keys.Contains(field.InternalName))
                {
                    DataColumn column = new DataColumn();
                    column.Caption = field.Title;
                    column.ColumnName = field.InternalName;
                    column.DataType = field.FieldValueType;
                    returnTable.Columns.Add(column);
                }
            }

            foreach (SPListItem tmpItem in tmpResult)
            {
                // FormatDataTable returns the table, and it is reassigned after each item, so
                // every item is written into the table returned by the previous call.
                returnTable = returnTable.FormatDataTable(tmpItem, columns);
            }
            return returnTable;
        }

        /// <summary>
        /// Gets columns of a list.
        /// </summary>
        /// <returns></returns>
        private IList<DataColumn> GetColumns(bool normalize)
        {
            // Without a list configuration or ListId there is nothing to read. Null is returned
            // and neither cache field is touched.
            if (Configuration.SPListConfiguration == null
                || string.IsNullOrEmpty(Configuration.SPListConfiguration.ListId))
            {
                return null;
            }

            SPObjects spObjects = null;
            SPWeb web = null;

            try
            {
                List<DataColumn> columns = new List<DataColumn>();

                if (!string.IsNullOrEmpty(Configuration.SPListConfiguration.ListId))
                {
                    var spListGuid = new Guid(Configuration.SPListConfiguration.ListId);
                    spObjects = new SPObjects(Configuration.SPListConfiguration);
                    web = spObjects.SPWeb;
                    // A ListId that is not in the web yields an empty column list, and that empty
                    // list is cached like any other result.
                    if (web.Lists.Contains(spListGuid))
                    {
                        SPList list = web.Lists[spListGuid];
                        int fieldsCount = list.Fields.Count;
                        SPFieldCollection SPFields = list.Fields;
                        // When true, only fields shown in the configured view become columns. When
                        // false, every eligible field of the list does.
                        bool checkViewFields = true;
                        SPViewFieldCollection viewFields = null;

                        // A selected field counts as absent from the view if it appears neither
                        // under its own name nor under its internal name, and it is not Title
                        // shown through LinkTitle. One absent field turns the view restriction
                        // off. A selection containing "Attachment(s)" keeps the restriction on.
                        // Example: a view with LinkTitle and Amount and selection [Title, Amount]
                        // keeps it on, while selecting Status turns it off.
                        if (!string.IsNullOrEmpty(Configuration.SPListConfiguration.ListViewId))
                        {
                            // The view ID must belong to the list. Otherwise the lookup throws and
                            // the catch below wraps the error as a column-fetch failure.
                            var view = list.Views[new Guid(Configuration.SPListConfiguration.ListViewId)];
                            viewFields = view.ViewFields;
                            if (Configuration.SelectedFields != null && Configuration.SelectedFields.Any(
                            @field => !viewFields.Exists(@field) && !(SPFields.FieldExistsInList(@field) ? viewFields.Exists(SPFields[@field].InternalName) : false) && (!(SPFields.FieldExistsInList(@field) ? SPFields[@field].InternalName == "Title" : false) || !viewFields.Exists("LinkTitle")))
                            && !Configuration.SelectedFields.Contains("Attachment(s)"))
                            {
                                checkViewFields = false;
                            }
                        }
                        else
                        {
                            // With no view configured, no restriction applies.
                            checkViewFields = false;
                        }

                        for (int count = 0; count <= fieldsCount - 1; count++)
                        {
                            SPField field = SPFields[count];
                            // Hidden fields and attachment fields are skipped, except user fields,
                            // which are kept even when hidden. With the view restriction on, a
                            // field must also appear in the view by internal name or title, or be
                            // Title or LinkTitle while the view shows LinkTitle or
                            // LinkTitleNoMenu.
                            if ((!(field.Hidden || field.Type == SPFieldType.Attachments) || field.Type == SPFieldType.User) && ((checkViewFields && (viewFields.Exists(field.InternalName) || viewFields.Exists(field.Title) || ((viewFields.Exists("LinkTitle") || viewFields.Exists("LinkTitleNoMenu")) && (field.InternalName == "Title" || field.InternalName == "LinkTitle")))) || !checkViewFields))
                            {
                                // When normalizing, Title and LinkTitle are named by their display
                                // title if it differs. Example: internal "Title" with display
                                // title "Project Name" gives "Project Name" when normalizing and
                                // "Title" otherwise. All other fields keep their internal name.
                                string columnName = (string.Compare(field.InternalName, field.Title) != 0) && (field.InternalName == "Title" || field.InternalName == "LinkTitle") && normalize ? field.Title : field.InternalName;
                                if (field.FieldValueType != null)
                                {
                                    // Moderation status is typed as string regardless of the
                                    // field's value type.
                                    if (columnName.Equals("_ModerationStatus"))
                                    {
                                        DataColumn dcColumn = new DataColumn(columnName, typeof(string));
                                        dcColumn.Caption = field.Title;
                                        columns.Add(dcColumn);
                                    }
                                    else
                                    {
                                        DataColumn dcColumn = new DataColumn(columnName, field.FieldValueType);
                                        // Every typed column records whether it is rich multi-line
                                        // text, and boolean columns are also marked as checkboxes,
                                        // in ExtendedProperties for later rendering.
                                        dcColumn.ExtendedProperties.Add("richtext", field is SPFieldMultiLineText && ((SPFieldMultiLineText)field).RichText);
                                        if (field.FieldValueType == typeof(Boolean))
                                        {
                                            dcColumn.ExtendedProperties.Add("checkbox", true);
                                        }

                                        dcColumn.Caption = field.Title;
                                        columns.Add(dcColumn);
                                    }
                                }
                                else
                                {
                                    // Fields without a value type get a column only when they are
                                    // calculated fields with a Currency, Number, Text, Boolean or
                                    // DateTime output, or when they are one of four computed
                                    // fields kept as string. All other such fields are left out.
                                    if (field.Type == SPFieldType.Calculated)
                                    {
                                        var calculatedField = field as SPFieldCalculated;
                                        DataColumn ca;
                                        switch (calculatedField.OutputType)
                                        {
                                            case SPFieldType.Currency:
                                            case SPFieldType.Number:
                                                ca = new DataColumn(columnName, typeof(double));
                                                ca.Caption = field.Title;
                                                columns.Add(ca);
                                                break;

                                            case SPFieldType.Text:
                                                ca = new DataColumn(columnName, typeof(string));
                                                ca.Caption = field.Title;
                                                columns.Add(ca);
                                                break;

                                            case SPFieldType.Boolean:
                                                ca = new DataColumn(columnName, typeof(bool));
                                                ca.Caption = field.Title;
                                                columns.Add(ca);
                                                break;

                                            case SPFieldType.DateTime:
                                                // If creating the DateTime column throws, the same
                                                // column is created as string instead.
                                                try
                                                {
                                                    ca = new DataColumn(columnName, typeof(DateTime));
                                                    ca.Caption = field.Title;
                                                    columns.Add(ca);
                                                }
                                                catch
                                                {
                                                    ca = new DataColumn(columnName, typeof(string));
                                                    ca.Caption = field.Title;
                                                    columns.Add(ca);
                                                }

                                                break;
                                        }
                                    }
                                    else if (field.Type == SPFieldType.Computed)
                                    {
                                        if (columnName == "FileLeafRef" || columnName == "LinkFilenameNoMenu" || columnName == "LinkFilename" || columnName == "ContentType")
                                        {
                                            DataColumn ca = new DataColumn(columnName, typeof(string));
                                            ca.Caption = field.Title;
                                            columns.Add(ca);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                // The finished list goes to the cache that matches the normalize flag, replacing
                // any earlier result.
                if (normalize)
                {
                    _GetNormalizedColumns = columns;
                }
                else
                {
                    _Columns = columns;
                }

                return columns;
            }
            catch (Exception ex)
            {
                // Any SharePoint or parsing failure is reported as a localized column-fetch error
                // with the original as inner exception.
                throw new WeltetiaDataSourceException(DataSourceLocalizationSettings.CommonStrings.GetLocalizedCommonString("Exception_ColumnListCanNotBeFetched"), ex);
            }
            finally
            {
                // The web from spObjects and spObjects itself are disposed whether columns were
                // read or an error occurred.
                if (web != null)
                {
                    web.Dispose();
                }
                if (spObjects != null)
                {
                    spObjects.Dispose();
                }
            }
        }

        /// <summary>
        /// Create filter query from view
        /// </summary>
        /// <param name="view">SharePoint list view</param>
        /// <returns>filterQuery</returns>
        private string BuildFilterQueryWithView(SPView view, string filterQuery, out string orderQuery)
        {
            // orderQuery is always assigned, empty unless the view has an OrderBy.
            orderQuery = string.Empty;
            if (view != null)
            {
                string queryString = view.Query;
                // The view query first has its [Me] comparisons resolved, and the result replaces
                // the raw view.Query read just above.
                queryString = this.ApplyMeFilter(view);

                XmlDocument viewQuery = new XmlDocument();
                viewQuery.XmlResolver = null;
                viewQuery.LoadXml("<Query>" + queryString + "</Query>");
                XmlElement filter = (XmlElement)viewQuery.SelectSingleNode("//Where");
                XmlElement orderby = (XmlElement)viewQuery.SelectSingleNode("//OrderBy");
                if (orderby != null)
                {
                    orderQuery = orderby.InnerXml;
                }
                // The view's Where content is ANDed with the configured filter, or used alone when
                // that filter is empty. Example: a view condition Status equals Open and a filter
                // Amount greater than 10 give And(view condition, filter). A view without Where
                // leaves the filter unchanged.
                if (filter != null)
                {
                    filterQuery = string.IsNullOrEmpty(filterQuery) ? filter.InnerXml : JohnHolliday.Caml.Net.CAML.And(filter.InnerXml, filterQuery);
                }
            }
            return filterQuery;
        }

        /// <summary>
        /// Modifies the query with folder if requested. This makes counting records difficult.
        /// </summary>
        /// <param name="oWeb"></param>
        /// <param name="folderUrl"></param>
        /// <param name="getDataRecursive"></param>
        /// <param name="query"></param>
        private void BuildQueryWithFolder(SPWeb oWeb, string folderUrl, string getDataRecursive, ref SPQuery query)
        {
            // Does nothing for an empty folder URL. Otherwise the query is bound to that folder,
            // and a flag equal to "true" in any case sets ViewAttributes to Scope='Recursive',
            // replacing any scope taken from the view.
            if (!string.IsNullOrEmpty(folderUrl))
            {
                query.Folder = oWeb.GetFolder(folderUrl);
                if (!string.IsNullOrEmpty(getDataRecursive) && getDataRecursive.Equals("true", StringComparison.OrdinalIgnoreCase))
                {
                    query.ViewAttributes = "Scope='Recursive'";
                }
            }
        }

        /// <summary>
        /// Modifies the query based on input from consumer webparts
        /// </summary>
        /// <param name="query"></param>
        /// <param name="listFields"></param>
        /// <param name="consumedWebPartConnection"></param>
        /// <returns></returns>
        private string ModifyListQueryForCosumers(string query, SPFieldCollection listFields, IList<ConsumedConnectionInformation> consumedWebPartConnection)
        {
            // Without consumer connections the query comes back unchanged.
            string modifiedQuery = query;
            if (consumedWebPartConnection != null && consumedWebPartConnection.Count > 0)
            {
                //Build CAML query from consumed combination of fields and values
                string consumerQuery = BuildQueryForConsumer(listFields, consumedWebPartConnection);

                // An empty list query becomes a Where around the consumer condition. An empty
                // consumer condition leaves the original query in every branch.
                if (string.IsNullOrEmpty(query))
                {
                    if (!string.IsNullOrEmpty(consumerQuery))
                    {
                        modifiedQuery = JohnHolliday.Caml.Net.CAML.Where(consumerQuery);
                    }
                }
                else
                {
                    //Read Query filter value from View Query
                    var xmlElem = XElement.Parse("<Root>" + query + "</Root>");
                    // Where and OrderBy are found at any depth and matched case-insensitively. The
                    // result keeps only these two, so any other element of the original query is
                    // dropped when a consumer condition is added.
                    var whereElem = xmlElem.Descendants().FirstOrDefault(x => x.Name.ToString().Equals("Where", StringComparison.OrdinalIgnoreCase));
                    var orderElem = xmlElem.Descendants().FirstOrDefault(x => x.Name.ToString().Equals("OrderBy", StringComparison.OrdinalIgnoreCase));
                    if (whereElem != null)
                    {
                        // The consumer condition's combine template receives the existing Where
                        // content in place of "{0}", so both conditions must hold. The OrderBy is
                        // re-appended unformatted.
                        modifiedQuery = string.IsNullOrEmpty(consumerQuery) ? query
                            : ((orderElem == null) ?
                                JohnHolliday.Caml.Net.CAML.Where(FilterQueryOperationProvider.GetCombineOperation(consumerQuery).Replace("{0}", whereElem.InnerXml()))
                                : JohnHolliday.Caml.Net.CAML.Where(FilterQueryOperationProvider.GetCombineOperation(consumerQuery).Replace("{0}", whereElem.InnerXml())) + orderElem.ToString(SaveOptions.DisableFormatting));
                    }
                    else
                    {
                        // Without an existing Where, the consumer condition becomes the Where, and
                        // any OrderBy is kept.
                        modifiedQuery = string.IsNullOrEmpty(consumerQuery) ? query
                            : ((orderElem == null) ?
                                JohnHolliday.Caml.Net.CAML.Where(consumerQuery)
                                : JohnHolliday.Caml.Net.CAML.Where(consumerQuery) + orderElem.ToString(SaveOptions.DisableFormatting));
                    }
                }
            }
            return modifiedQuery;
        }

        /// <summary>
        /// Build CAML query with consumed web part connection
        /// </summary>
        /// <param name="listFields">List fields given to data source</param>
        /// <param name="consumedWebPartConnection">Consumed web part connection</param>
        /// <returns></returns>
        private string BuildQueryForConsumer(SPFieldCollection listFields, IList<ConsumedConnectionInformation> consumedWebPartConnection)
        {
            // Builds one condition from all consumer connections. The caller's list is changed in
            // place, so it must be a List<ConsumedConnectionInformation> or the cast below throws.
            if (consumedWebPartConnection != null && consumedWebPartConnection.Count > 0)
            {

                //Remove all the fields that are not found in list
                ((List<ConsumedConnectionInformation>)consumedWebPartConnection).RemoveAll(x => !listFields.Contains(x.ConsumerField));
                // Entries whose field is not in the list have already been removed, so every
                // remaining key can be resolved by DefineQueryOperation. The first entry seeds the
                // query and is removed from the caller's list.
                var consumedWebpart = consumedWebPartConnection.FirstOrDefault();
                if (consumedWebpart != null)
                {
                    string query = string.Empty;
                    if (consumedWebpart.ConsumerConnectionType == ConsumedConnectionInformation.ConnectionType.MultiValued)
                    {
                        query = DefineMultiValuedQueryOperation(consumedWebpart.ConsumerField, listFields, consumedWebpart.ConsumedMultiValue);
                    }
                    else
                    {
                        query = DefineQueryOperation(consumedWebpart.ConsumerField, listFields, consumedWebpart.Value.ToString());
                    }

                    consumedWebPartConnection.Remove(consumedWebpart);
                    // Each remaining connection's combine template wraps the query so far.
                    // Example: Region = North, then Year = 2020 gives Year's combine template with
                    // the Region condition in place of "{0}".
                    foreach (var consumedCb in consumedWebPartConnection)
                    {
                        if (consumedCb.ConsumerConnectionType == ConsumedConnectionInformation.ConnectionType.MultiValued)
                        {
                            query = FilterQueryOperationProvider.GetCombineOperation(DefineMultiValuedQueryOperation(consumedCb.ConsumerField, listFields, consumedCb.ConsumedMultiValue)).Replace("{0}", query);
                        }
                        else
                        {
                            query = FilterQueryOperationProvider.GetCombineOperation(DefineQueryOperation(consumedCb.ConsumerField, listFields, consumedCb.Value.ToString())).Replace("{0}", query);
                        }
                    }

                    return query;
                }
            }

            return string.Empty;
        }

        private string DefineMultiValuedQueryOperation(string key, SPFieldCollection listFields, ReadOnlyCollection<string> consumedMultiValue)
        {
            // ORs the conditions for all values of one field, folding from the first value onward.
            // Example: values A, B, C give C's OR template wrapping B's OR template wrapping A. An
            // empty collection gives an empty string.
            string query = string.Empty;
            var firstOne = consumedMultiValue.FirstOrDefault();

            if (firstOne != null)
            {
                query = DefineQueryOperation(key, listFields, firstOne);
                for (int i = 1; i < consumedMultiValue.Count; i++)
                {
                    query = FilterQueryOperationProvider.GetOrOperation(DefineQueryOperation(key, listFields, consumedMultiValue[i])).Replace("{0}", query);
                }
            }
            return query;
        }

        private string DefineQueryOperation(string key, SPFieldCollection listFields, string value)
        {
            string query = string.Empty;
            // The field is looked up by key in listFields, and its type decides how the value is
            // written into CAML.
            switch (listFields[key].Type)
            {
                case SPFieldType.Boolean:
                    // "yes" or "true" and "no" or "false", in any case, become boolean equality.
                    // Any other text leaves the query empty. "Boolean" is then replaced by "Bool"
                    // throughout the produced CAML text.
                    if (value.Equals("yes", StringComparison.OrdinalIgnoreCase) || value.Equals("true", StringComparison.OrdinalIgnoreCase))
                    {
                        query = JohnHolliday.Caml.Net.CAML.Eq(JohnHolliday.Caml.Net.CAML.FieldRef(listFields[key].InternalName), JohnHolliday.Caml.Net.CAML.Value(true));
                    }
                    else if (value.Equals("no", StringComparison.OrdinalIgnoreCase) || value.Equals("false", StringComparison.OrdinalIgnoreCase))
                    {
                        query = JohnHolliday.Caml.Net.CAML.Eq(JohnHolliday.Caml.Net.CAML.FieldRef(listFields[key].InternalName), JohnHolliday.Caml.Net.CAML.Value(false));
                    }

                    query = query.Replace("Boolean", "Bool");
                    break;

                case SPFieldType.MultiChoice: //multichoice
                    string choiceValue = value;
                    // A value starting with ";" has every ";" replaced by ";#". Example:
                    // ";Red;Blue" becomes ";#Red;#Blue".
                    if (choiceValue.StartsWith(";"))
                    {
                        choiceValue = choiceValue.Replace(";", ";#");
                    }

                    // An empty value matches items where the field is null or equal to an empty
                    // value.
                    if (string.IsNullOrEmpty(choiceValue))
                    {
                        query = JohnHolliday.Caml.Net.CAML.Or(JohnHolliday.Caml.Net.CAML.IsNull(JohnHolliday.Caml.Net.CAML.FieldRef(listFields[key].InternalName)), JohnHolliday.Caml.Net.CAML.Eq(JohnHolliday.Caml.Net.CAML.FieldRef(listFields[key].InternalName), JohnHolliday.Caml.Net.CAML.Value(null)));
                    }
                    else
                    {
                        XElement eqNode = new XElement("Eq");
                        XElement fieldRef = new XElement("FieldRef");
                        fieldRef.SetAttributeValue("Name", listFields[key].InternalName);
                        XElement value1 = new XElement("Value");
                        value1.SetAttributeValue("Type", "MultiChoice");
                        value1.Value = choiceValue;
                        eqNode.Add(fieldRef);
                        eqNode.Add(value1);

                        query = eqNode.ToString(SaveOptions.DisableFormatting);
                    }
                    break;

                case SPFieldType.Calculated:
                    string calculatedValue = value;
                    if (string.IsNullOrEmpty(calculatedValue))
                    {
                        query = JohnHolliday.Caml.Net.CAML.Or(JohnHolliday.Caml.Net.CAML.IsNull(JohnHolliday.Caml.Net.CAML.FieldRef(listFields[key].InternalName)), JohnHolliday.Caml.Net.CAML.Eq(JohnHolliday.Caml.Net.CAML.FieldRef(listFields[key].InternalName), JohnHolliday.Caml.Net.CAML.Value(null)));
                    }
                    else
                    {
                        var calcuatedField = (SPFieldCalculated)listFields[key];

                        XElement eqNode = new XElement("Eq");
                        XElement fieldRef = new XElement("FieldRef");
                        fieldRef.SetAttributeValue("Name", listFields[key].InternalName);
                        XElement value1 = new XElement("Value");
                        // The Value type is the calculated field's output type name. Numeric
                        // outputs are parsed and reformatted in the current culture, e.g. "3.50"
                        // becomes "3.5", and a non-numeric value makes Double.Parse throw.
                        value1.SetAttributeValue("Type", calcuatedField.OutputType);
                        if (calcuatedField.OutputType == SPFieldType.Currency || calcuatedField.OutputType == SPFieldType.Number)
                        {
                            calculatedValue = Double.Parse(calculatedValue).ToString();
                        }
                        value1.Value = calculatedValue;
                        eqNode.Add(fieldRef);
                        eqNode.Add(value1);

                        query = eqNode.ToString(SaveOptions.DisableFormatting);
                    }
                    break;

                case SPFieldType.User:
                    int userID;
                    SPUser user = null;
                    // A numeric value is taken as a user ID. Any other value is tried as a login
                    // name and then as a display name, matched trimmed and case-insensitively over
                    // AllUsers. Lookup exceptions are swallowed, and only an unresolved user ends
                    // in an SPException.
                    if (Int32.TryParse(value, out userID))
                    {
                        try
                        {
                            user = SPContext.Current.Web.AllUsers.GetByID(userID);
                        }
                        catch
                        {
                        }
                    }
                    else
                    {
                        try
                        {
                            user = SPContext.Current.Web.AllUsers[value];
                        }
                        catch
                        {
                        }

                        if (user == null)
                        {
                            foreach (SPUser u in SPContext.Current.Web.AllUsers)
                            {
                                if (u.Name.Equals(value.Trim(), StringComparison.OrdinalIgnoreCase))
                                {
                                    user = u;
                                    break;
                                }
                            }
                        }
                    }

                    if (user != null)
                    {
                        XElement eqNode = new XElement("Eq");
                        XElement fieldRef = new XElement("FieldRef");
                        fieldRef.SetAttributeValue("Name", listFields[key].InternalName);
                        // LookupId="True" makes the comparison use the user's ID instead of the
                        // display text.
                        fieldRef.SetAttributeValue("LookupId", "True");
                        XElement value1 = new XElement("Value");
                        value1.SetAttributeValue("Type", "User");
                        value1.Value = user.ID.ToString();
                        eqNode.Add(fieldRef);
                        eqNode.Add(value1);

                        query = eqNode.ToString(SaveOptions.DisableFormatting);
                    }
                    else
                    {
                        throw new SPException("User not found");
                    }
                    break;

                case SPFieldType.DateTime:
                    DateTime dateValue;
                    string tempdate = value;
                    // A parsable date becomes an ISO 8601 value. An unparsable non-empty string is
                    // still sent as a DateTime value with its raw text, and an empty string
                    // becomes the null-or-empty condition below.
                    if (!string.IsNullOrEmpty(tempdate) && DateTime.TryParse(tempdate, out dateValue))
                    {
                        tempdate = JohnHolliday.Caml.Net.CAML.Value((object)SPUtility.CreateISO8601DateTimeFromSystemDateTime(dateValue));
                    }
                    else if (!string.IsNullOrEmpty(tempdate))
                    {
                        tempdate = new XElement("Value", new XAttribute("Type", "DateTime"), tempdate).ToString(SaveOptions.DisableFormatting);
                    }

                    if (string.IsNullOrEmpty(tempdate))
                    {
                        query = JohnHolliday.Caml.Net.CAML.Or(JohnHolliday.Caml.Net.CAML.IsNull(JohnHolliday.Caml.Net.CAML.FieldRef(listFields[key].InternalName)), JohnHolliday.Caml.Net.CAML.Eq(JohnHolliday.Caml.Net.CAML.FieldRef(listFields[key].InternalName), JohnHolliday.Caml.Net.CAML.Value(null)));
                    }
                    else
                    {
                        query = JohnHolliday.Caml.Net.CAML.Eq(JohnHolliday.Caml.Net.CAML.FieldRef(listFields[key].InternalName), tempdate);
                    }
                    break;

                default:
                    // Any other field type gets plain equality on the value, or the null-or-empty
                    // condition for an empty value.
                    if (string.IsNullOrEmpty(value))
                    {
                        query = JohnHolliday.Caml.Net.CAML.Or(JohnHolliday.Caml.Net.CAML.IsNull(JohnHolliday.Caml.Net.CAML.FieldRef(listFields[key].InternalName)), JohnHolliday.Caml.Net.CAML.Eq(JohnHolliday.Caml.Net.CAML.FieldRef(listFields[key].InternalName), JohnHolliday.Caml.Net.CAML.Value(null)));
                    }
                    else
                    {
                        query = JohnHolliday.Caml.Net.CAML.Eq(JohnHolliday.Caml.Net.CAML.FieldRef(listFields[key].InternalName), JohnHolliday.Caml.Net.CAML.Value(value));
                    }
                    break;
            }
            return query;
        }

        /// <summary>
        /// Rename column names to reflect database column names instead of source column names.
        /// </summary>
        /// <param name="changes"></param>
        private void RenameFilterOperations(IDictionary<string, string> changes)
        {
            // Rewrites the column names of the configured filter operations in place. Names not in
            // the dictionary stay as they are, and a null dictionary or a null filter list changes
            // nothing.
            if ((changes == null) || (Configuration.FilterOperations == null))
            {
                return;
            }

            foreach (FilterOperation filterOperation in Configuration.FilterOperations.Where(filterOperation => changes.ContainsKey(filterOperation.ColumnName)))
            {
                filterOperation.ColumnName = changes[filterOperation.ColumnName];
            }
        }

        private DataTable GetDataTableForSingleField(string fieldName)
        {
            // Loads a one-column table for suggestions after checking that the current user, or an
            // anonymous caller, may view the list's items.
            DataTable dt = null;
            SPObjects spObjects = null;
            SPWeb web = null;

            SPList spList = null;
            string folderUrl = string.Empty;
            string getDataRecursive = string.Empty;
            try
            {
                var spListGuid = new Guid(Configuration.SPListConfiguration.ListId);
                spObjects = new SPObjects(Configuration.SPListConfiguration);
                web = spObjects.SPWeb;
                folderUrl = spObjects.FolderUrl;
                getDataRecursive = spObjects.GetDataRecursive;

                spList = web.Lists[spListGuid];

                SPUser currentUser = SPContext.Current.Web.CurrentUser;
                // A signed-in user is resolved in the target web and must have ViewListItems.
                // Without a user or login name, the list's anonymous permission mask must include
                // ViewListItems.
                if (currentUser != null && currentUser.LoginName != null)
                {
                    string tempLoginName = SPContext.Current.Web.CurrentUser.LoginName.ToLower();
                    try
                    {
                        tempLoginName = SharePointUtils.GetModifiedLoginName(SPContext.Current.Web.CurrentUser.LoginName, web.Site.WebApplication.UseClaimsAuthentication);
                        currentUser = web.SiteUsers[tempLoginName];
                    }
                    catch (Exception)
                    {
                        currentUser = SPContext.Current.Web.CurrentUser;
                    }

                    if (!spList.DoesUserHavePermissions(currentUser, SPBasePermissions.ViewListItems))
                    {
                        throw new WeltetiaDataSourceException(DataSourceLocalizationSettings.CommonStrings.GetLocalizedCommonString("Exception_ListAccessDenied") + spList.Title);
                    }
                }
                else if ((spList.AnonymousPermMask64 & SPBasePermissions.ViewListItems) != SPBasePermissions.ViewListItems)
                {
                    throw new WeltetiaDataSourceException(DataSourceLocalizationSettings.CommonStrings.GetLocalizedCommonString("Exception_ListAnnonymousDenied") + spList.Title);
                }

                bool externalList = SharePointUtils.IsExternalList(spList);

                SPQuery query = new SPQuery();
                // Only the requested field is fetched, mapped to its query-side name when the
                // transform dictionary has an entry for it.
                var changes = SPListDataHelper.GetTransformDictionary(false, Columns);

                if (changes != null)
                {
                    query.ViewFields = JohnHolliday.Caml.Net.CAML.FieldRef(changes.ContainsKey(fieldName) ? changes[fieldName] : fieldName);
                }
                else
                {
                    query.ViewFields = JohnHolliday.Caml.Net.CAML.FieldRef(fieldName);
                }

                // A configured view contributes its row limit, only when not paged, and its scope,
                // but not its filter.
                if (!string.IsNullOrEmpty(Configuration.SPListConfiguration.ListViewId))
                {
                    var spView = spList.Views[new Guid(Configuration.SPListConfiguration.ListViewId)];
                    var viewScope = this.GetViewScope(spView);
                    if (spView.Paged == false)
                    {
                        query.RowLimit = spView.RowLimit;
                    }

                    if (!string.IsNullOrEmpty(viewScope))
                    {
                        query.ViewAttributes = viewScope;
                    }
                }

                BuildQueryWithFolder(web, folderUrl, getDataRecursive, ref query);

                // For an external list that has a DateTime field no query runs here, dt stays
                // null, and the no-records exception below follows.
                if ((externalList == false || SPListDataHelper.ExternalListHasDateTimeField(spList) == false))
                {
                    dt = spObjects.GetDataTableForCurrentUser(spListGuid, query, 0, this.Columns);
                }

                if (dt == null)
                {
                    var detailedExceptionText = "View fields: " + query.ViewFields + Environment.NewLine + "Filter query: " + query.Query;
                    throw new WeltetiaDataSourceException(DataSourceLocalizationSettings.CommonStrings.GetLocalizedCommonString("Exception_NoRecordsFound"), new Exception(detailedExceptionText));
                }

                return dt;
            }
            catch (Exception ex)
            {
                DataSourceLogHelper.LogException(Configuration.DataSourceUniqueKey, ex);
                // Every failure, including access denied and no records, is logged and then
                // rethrown as the suggestion limit exception, without the original as inner
                // exception.
                throw new WeltetiaSuggestionLimitExceededException();
            }
            finally
            {
                // The web and SPObjects are disposed on every exit, including the exception paths.
                if (web != null)
                {
                    web.Dispose();
                }
                if (spObjects != null)
                {
                    spObjects.Dispose();
                }

                web = null;
                spObjects = null;
            }
        }
    }
}
