/*
 * Supplies chart data from a SharePoint list. It enumerates lists, views and folders for
 * configuration screens, describes list fields as typed column definitions, and reads list items
 * into a DataTable for the chart. A read builds one SPQuery in stages: view fields, a CAML Where
 * from the configured filter operations merged with the selected view's filter, parameter values,
 * web part connection filters, sort, row limit and folder scope. SPObjects runs the query, and the
 * table is then padded with empty records, grouped or split, pruned and trimmed to the Top
 * setting. Column definitions are cached in _Columns and feed both the field-name mappings used
 * while building queries and the column lists offered to the chart. Several methods resolve the
 * current user's site account and test list permissions explicitly, some of them inside
 * RunWithElevatedPrivileges, and they dispose the site and web they open.
 */
namespace Weltetia.Charts.Business.Providers
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Collections.Specialized;
    using System.Data;
    using System.Linq;
    using System.Text;
    using System.Xml;
    using System.Xml.Linq;
    using Base;
    using Weltetia.Charts.Business.Helpers;
    using Weltetia.Charts.Business.OperationProviders;
    using Weltetia.Charts.Business.ProviderResponse;
    using Weltetia.Charts.DAL;
    using Weltetia.Charts.DAL.Charts;
    using Weltetia.Charts.DAL.Operations;
    using Weltetia.Charts.DAL.Providers;
    using Weltetia.Common.Utils;
    using Weltetia.Common.Utils.Extension;
    using Weltetia.Localization;
    using JohnHolliday.Caml.Net;
    using Microsoft.SharePoint;
    using Microsoft.SharePoint.Utilities;
    using Weltetia.Data.Sources;
    using Dev.SharePoint.Utils.Extensions;

    /// <summary>
    ///   ListData provider is responsible to create data tabled and
    ///   apply all filter, sorting and grouping operations to prepare data table
    ///   to render chart within Chart web part
    /// </summary>
    public class ListDataProvider : DataProviderBase
    {
        /// <summary>
        /// Created once in the constructor with a back reference to this provider and returned
        /// through OperationProvider. The filter-operation CAML comes from it, as do the combine
        /// and Or templates with a {0} slot that every folding step below fills with the query
        /// built so far.
        /// </summary>
        private readonly CamlOperationProvider _operationProvider;
        /// <summary>
        /// Cache of non-normalized column definitions, filled lazily by Columns and overwritten
        /// each time GetColumns(false) runs. The transform dictionaries used to map field names
        /// while building queries are built from this list.
        /// </summary>
        private IList<DataColumnDefinition> _Columns;
        /// <summary>
        /// Receives the result of each GetColumns(true) call.
        /// </summary>
        private IList<DataColumnDefinition> _GetNormalizedColumns;

        /// <summary>
        ///   Gets a value indicating operation provider to build query
        /// </summary>
        protected override OperationProvider OperationProvider
        {
            // BuildFilterQuery, BuildQueryForConsumer, ModifyListQueryForCosumers and
            // DefineMultiValuedQueryOperation reach the CAML provider through this property.
            get { return this._operationProvider; }
        }

        #region Data Column Retrival Methods        

        /// <summary>
        ///   Gets or sets the list columns
        /// </summary>
        /// <value>The columns.</value>
        protected IList<DataColumnDefinition> Columns
        {
            get
            {
                // The first read queries SharePoint through GetColumns(false), which stores into
                // _Columns itself. Later reads reuse that list until the setter or another
                // GetColumns(false) call replaces it. An empty list is cached too, so a list with
                // no usable fields is not queried again through this property.
                if (this._Columns == null)
                {
                    this._Columns = this.GetColumns(false);
                }

                return this._Columns;
            }

            set
            {
                this._Columns = value;
            }
        }        
        
        #endregion
        #region Providers

        /// <summary>
        /// Initializes a new instance of the <see cref="ListDataProvider" /> class.
        /// </summary>
        /// <param name="configuration">The configuration.</param>
        public ListDataProvider(ProviderConfiguration configuration)
            : base(configuration)
        {
            // The provider is constructed before any query is built, so OperationProvider is never
            // null for the methods below.
            this._operationProvider = new CamlOperationProvider(this);
        }

        /// <summary>
        /// Gets the views.
        /// </summary>
        /// <returns>The View in SPList</returns>
        public override IList<EntityView> GetViews()
        {
            // Filled inside the elevated delegate through the closure and returned after it
            // completes. When the caller lacks Open permission it comes back empty.
            var views = new List<EntityView>();
            // EntityScope must be empty or the name of an eScopeTypes member, because Enum.Parse
            // throws on any other text; empty means the current site. Web and SiteCollection are
            // only read by the Others scope. Entity must hold the list GUID, since new Guid throws
            // FormatException on other text.
            var enumTypeval = !string.IsNullOrEmpty(this.Configuration.EntityScope)
                                  ? (eScopeTypes)Enum.Parse(typeof(eScopeTypes), this.Configuration.EntityScope)
                                  : eScopeTypes.CurrentSite;
            var webGuid = !string.IsNullOrEmpty(this.Configuration.Web)
                              ? new Guid(this.Configuration.Web)
                              : Guid.Empty;
            var siteGuid = !string.IsNullOrEmpty(this.Configuration.SiteCollection)
                               ? new Guid(this.Configuration.SiteCollection)
                               : Guid.Empty;
            var listID = new Guid(this.Configuration.Entity);

            // RunWithElevatedPrivileges runs the delegate under the application pool account, so
            // the list can be opened whatever the caller's rights are. The explicit
            // DoesUserHavePermissions test below decides what the caller gets to see.
            SPSecurity.RunWithElevatedPrivileges(
                delegate
                    {
                        SPSite site = null;
                        SPWeb web = null;
                        // ListUrl opens the web that contains the configured URL. CurrentSite
                        // reopens the context site and web by ID so that the objects are created
                        // inside the elevated block and carry its rights. Others opens a web by
                        // GUID in another site collection.
                        switch (enumTypeval)
                        {
                            case eScopeTypes.ListUrl:
                                site = new SPSite(this.Configuration.ListUrl);
                                web = site.OpenWeb();
                                break;

                            case eScopeTypes.CurrentSite:
                                site = new SPSite(SPContext.Current.Site.ID);
                                web = site.OpenWeb(SPContext.Current.Web.ID);
                                break;

                            case eScopeTypes.Others:
                                site = new SPSite(siteGuid);
                                web = site.AllWebs[webGuid];
                                break;
                        }

                        try
                        {
                        // Entity holds the list GUID, and the lookup runs against the web opened
                        // for the configured scope.
                        SPList list = web.Lists[listID];
                        SPUser user = null;
                        string loginName = string.Empty;
                        try
                        {
                            // The context user's login is adjusted for claims authentication when
                            // the web application uses it. It is then looked up among the site
                            // users of the opened web, giving an SPUser that belongs to that web
                            // for the permission test. A failed adjustment or lookup falls back to
                            // the context user.
                            loginName = SharePointUtils.GetModifiedLoginName(SPContext.Current.Web.CurrentUser.LoginName, site.WebApplication.UseClaimsAuthentication);
                            user = web.SiteUsers[loginName];
                        }
                        catch (System.Exception ex)
                        {
                            user = SPContext.Current.Web.CurrentUser;
                        }
                        // Open permission is enough to list views; reading items is checked
                        // separately in the data methods.
                        if (list.DoesUserHavePermissions(user, SPBasePermissions.Open))
                        {
                            // The (None) entry with an empty ID is added first, so a picker can
                            // offer "no view". The real views follow in collection order.
                            views.Add(new EntityView("(None)", string.Empty));
                            foreach (SPView view in list.Views)
                            {
                                // Hidden views are skipped. View IDs are stored as GUID strings,
                                // the form that SetView, GetViewQuery and the data methods parse
                                // back with new Guid.
                                if (!view.Hidden)
                                {
                                    views.Add(new EntityView(view.Title, view.ID.ToString()));
                                }
                            }
                        }

                        }
                        finally
                        {
                            // Disposal sits in finally so that the SPSite and SPWeb opened inside
                            // the delegate are released even when the list lookup or the
                            // permission test throws.
                            if (web != null)
                            {
                                web.Dispose();
                            }

                            if (site != null)
                            {
                                site.Dispose();
                            }
                        }
                    });
            return views;
        }

        /// <summary>
        /// Gets the view query.
        /// </summary>
        /// <returns>Query assigned for the view</returns>
        public override string GetViewQuery(string viewID, string listGuid)
        {
            // Returns either a marker word or the view's Where element: external for external
            // lists, nochildfolder for lists without folders, the serialized Where of viewID's
            // query, or recursive when the view has no query but its scope starts with Recursive.
            // The result is empty when the caller lacks Open permission, when viewID is empty, or
            // when none of these cases applies.
            string filterQuery = string.Empty;
            var enumTypeval = !string.IsNullOrEmpty(this.Configuration.EntityScope)? (eScopeTypes)Enum.Parse(typeof(eScopeTypes), this.Configuration.EntityScope): eScopeTypes.CurrentSite;
            var webGuid = !string.IsNullOrEmpty(this.Configuration.Web) ? new Guid(this.Configuration.Web) : Guid.Empty;
            var siteGuid = !string.IsNullOrEmpty(this.Configuration.SiteCollection) ? new Guid(this.Configuration.SiteCollection) : Guid.Empty;
            Guid listID;
            // An explicit listGuid takes precedence over the configured Entity, so this method can
            // inspect a list other than the configured one.
            if (!string.IsNullOrEmpty(listGuid))
            {
                listID = new Guid(listGuid);
            }
            else
            {
                listID = new Guid(this.Configuration.Entity);
            }

            SPSecurity.RunWithElevatedPrivileges(
                delegate
                {
                    SPSite site = null;
                    SPWeb web = null;
                    switch (enumTypeval)
                    {
                        case eScopeTypes.ListUrl:
                            site = new SPSite(this.Configuration.ListUrl);
                            web = site.OpenWeb();
                            break;

                        case eScopeTypes.CurrentSite:
                            site = new SPSite(SPContext.Current.Site.ID);
                            web = site.OpenWeb(SPContext.Current.Web.ID);
                            break;

                        case eScopeTypes.Others:
                            site = new SPSite(siteGuid);
                            web = site.AllWebs[webGuid];
                            break;
                    }

                    SPList list = web.Lists[listID];
                    // Folder detection runs only for non-external lists, so an external list is
                    // reported as external before folders are considered.
                    var enumExtlist = SharePointUtils.IsExternalList(list);
                    var enumListHasFolder = false;
                    if(!enumExtlist)
                    {
                        enumListHasFolder = ListDataHelper.ListHasFolder(list);
                    }
                    // Unlike GetViews, this permission test uses the context user directly,
                    // without the site-user lookup.
                    if (list.DoesUserHavePermissions(SPContext.Current.Web.CurrentUser, SPBasePermissions.Open))
                    {
                        if (enumExtlist)
                        {
                            filterQuery = "external";
                        }
                        else if (!enumListHasFolder)
                        {
                            filterQuery = "nochildfolder";
                        }
                        else
                        {
                            // Only lists that contain folders reach the view inspection. An empty
                            // viewID leaves the result empty.
                            if (!string.IsNullOrEmpty(viewID))
                            {
                                SPView view = list.Views[new Guid(viewID)];
                                if (!string.IsNullOrEmpty(view.Query))
                                {
                                    // A view query is a fragment with sibling elements such as
                                    // Where and OrderBy, so it is wrapped in a temporary root
                                    // before parsing. Only the Where element is returned,
                                    // serialized without formatting. Example:
                                    // <Where><Eq>…</Eq></Where><OrderBy>…</OrderBy> yields just
                                    // the Where part.
                                    XElement queryXelement = XElement.Parse("<SPViewQuery>" + view.Query + "</SPViewQuery>");
                                    if (queryXelement.Descendants("Where").Count() > 0)
                                    {
                                        filterQuery = queryXelement.Element("Where").ToString(System.Xml.Linq.SaveOptions.DisableFormatting);
                                    }
                                }
                                else if (!string.IsNullOrEmpty(view.PropertiesXml))
                                {
                                    // When the view has no query text, the attributes on the root
                                    // of its PropertiesXml are searched for scope, with name case
                                    // ignored. A value such as RecursiveAll starts with Recursive
                                    // and so yields recursive.
                                    XElement queryXelement = XElement.Parse(view.PropertiesXml);
                                    if (queryXelement.Attributes().Any(attr => attr.Name.ToString().Trim().Equals("scope", StringComparison.OrdinalIgnoreCase)))
                                    {
                                        var scopevalue = queryXelement.Attributes().First(x => x.Name.ToString().Trim().Equals("scope", StringComparison.OrdinalIgnoreCase)).Value;
                                        if(scopevalue.StartsWith("Recursive", StringComparison.OrdinalIgnoreCase))
                                        { filterQuery = "recursive"; }
                                    }
                                }
                            }
                        }
                    }

                    web.Dispose();
                    site.Dispose();
                });
            // Callers compare the result against the marker words, so surrounding whitespace is
            // trimmed off.
            return filterQuery.Trim();
        }

        /// <summary>
        /// Set the Active View, to use it for the Chart.
        /// </summary>
        /// <param name="viewId">View ID to set the view</param>
        public override void SetView(string viewId)
        {
            // Changes provider state: Configuration.View becomes viewId, and
            // Configuration.ViewFields is rebuilt from the fields the view shows. viewId must be
            // GUID text.
            var enumTypeval = !string.IsNullOrEmpty(this.Configuration.EntityScope) ? (eScopeTypes)Enum.Parse(typeof(eScopeTypes), this.Configuration.EntityScope) : eScopeTypes.CurrentSite;
            var webGuid = !string.IsNullOrEmpty(this.Configuration.Web) ? new Guid(this.Configuration.Web) : Guid.Empty;
            var siteGuid = !string.IsNullOrEmpty(this.Configuration.SiteCollection) ? new Guid(this.Configuration.SiteCollection) : Guid.Empty;
            var listID = new Guid(this.Configuration.Entity);
            var ViewID = new Guid(viewId);
            SPSecurity.RunWithElevatedPrivileges(
                delegate
                    {
                        SPSite site = null;
                        SPWeb web = null;
                        switch (enumTypeval)
                        {
                            case eScopeTypes.ListUrl:
                                site = new SPSite(this.Configuration.ListUrl);
                                web = site.OpenWeb();
                                break;

                            case eScopeTypes.CurrentSite:
                                site = new SPSite(SPContext.Current.Site.ID);
                                web = site.OpenWeb(SPContext.Current.Web.ID);
                                break;

                            case eScopeTypes.Others:
                                site = new SPSite(siteGuid);
                                web = site.AllWebs[webGuid];
                                break;
                        }

                        // The list and view are opened under elevation, so no permission test is
                        // made here.
                        SPList list = web.Lists[listID];
                        SPView view = list.Views[ViewID];

                        // When the view lookup returns null, the configuration is left untouched.
                        if (view != null)
                        {
                            Configuration.View = viewId;
                            // ViewFields is cleared before GetColumns(true) runs. With View now
                            // set and ViewFields empty, the Any test in GetColumns finds no
                            // missing field, so only the columns the view shows come back.
                            Configuration.ViewFields.Clear();

                            // Normalized names are used here, so the Title field can appear under
                            // its display title. These are the names written into ViewFields.
                            IList<DataColumnDefinition> columns = GetColumns(true);

                            // The transform dictionary is built from the non-normalized Columns
                            // cache. LinkTitle, the view's linked title field, is mapped to
                            // whatever Title maps to, or to Title itself when Title has no entry.
                            // Example: if Title maps to Project, the view field LinkTitle becomes
                            // Project and then matches a normalized column named Project.
                            IDictionary<string, string> transformFieldNames = ListDataHelper.GetTransformDictionary(true, Columns);
                            transformFieldNames["LinkTitle"] = transformFieldNames.ContainsKey("Title") ? transformFieldNames["Title"] : "Title";
                            StringCollection tempViewFields = view.ViewFields.ToStringCollection();

                            // Each view field name is replaced in place by its mapped name when
                            // the dictionary has one. Unmapped names stay as the view reports
                            // them.
                            for (int i = 0; i < tempViewFields.Count; i++)
                            {
                                if (transformFieldNames.ContainsKey(tempViewFields[i]))
                                {
                                    tempViewFields[i] = transformFieldNames[tempViewFields[i]];
                                }
                            }

                            // ViewFields is filled in the order of the list's columns, not in the
                            // view's field order. Only names that also exist as column definitions
                            // are added, so view fields without a definition are dropped.
                            for (int i = 0; i < columns.Count; i++)
                            {
                                if (tempViewFields.Contains(columns[i].ColumnName))
                                {
                                    Configuration.ViewFields.Add(columns[i].ColumnName);
                                }
                            }
                        }

                        web.Dispose();
                        site.Dispose();
                    });
        }

        /// <summary>
        ///   Gets the list columns for Axis/Series/GroupBy configuration
        /// </summary>
        /// <returns>
        ///   List of <see cref="DataColumnDefinition" /> for a given SharePoint list
        /// </returns>
        public override IList<DataColumnDefinition> GetColumns()
        {
            // Public callers get normalized names: the Title or LinkTitle field is named by its
            // display title when that differs. The Columns property keeps the non-normalized form.
            return this.GetColumns(true);
        }

        /// <summary>
        ///   Retrieves columns of data source configured within data provider
        /// </summary>
        /// <param name="ChartConfiguration">Has Chart Information to provide more info about Column</param>
        /// <param name="IsDynamicFilter">
        ///   Column to retrieve for dynamic filter, which provides mapping columns.
        ///   Currently list provider retrieves all columns w/o considering any mapping
        /// </param>
        /// <returns>
        ///   List of <see cref="DataColumnDefinition" /> which are available
        ///   for further manipulation with chart
        /// </returns>
        public override IList<DataColumnDefinition> GetColumnsToView(ChartConfiguration ChartConfiguration,
                                                                     bool IsDynamicFilter)
        {
            // availableColumns is built from the normalized columns. It is indexed below to get
            // the type text of the group-by column, which is passed to DataColumnDefinition in
            // place of a .NET type name.
            IList<DataColumnDefinition> columns = this.GetColumns();
            IDictionary<string, string> availableColumns = this.GetColumnsAsDictionary(columns);
            // Split grouping takes its output columns from the schema of split data. That data is
            // read with a record count of 1, and only its column set is used.
            if (this.Configuration.GroupBy.Enabled() && this.Configuration.GroupBy.SplitEnabled())
            {
                GroupByOperation groupBy = this.Configuration.GroupBy;

                // Every split column is typed System.Double and named after its DataColumn. The
                // group-by column is filtered out here so that it can be inserted first below.
                // When the group-by has no aggregate functions, the Where on Functions.Count drops
                // every column, leaving only the group-by column.
                var finalColumns = this.GetDataFromStorage(ChartConfiguration, null, 1).Columns
                    .OfType<DataColumn>().Select(
                    column => new DataColumnDefinition(column.ColumnName, "System.Double", column.ColumnName)).Where(
                    def => def.ColumnName != groupBy.ColumnName).Where(def => groupBy.Functions.Count > 0).ToList();
                // The group-by column goes to index 0 so it becomes the category column. Its title
                // comes from the first list column whose name matches with case ignored; without a
                // match it is created without a title.
                if (
                    columns.Any(
                        i =>
                        i.ColumnName.Equals(groupBy.ColumnName,
                                            StringComparison.OrdinalIgnoreCase)))
                {
                    finalColumns.Insert(
                        0,
                        new DataColumnDefinition(
                            groupBy.ColumnName,
                            availableColumns[groupBy.ColumnName],
                            columns.First(
                                col =>
                                col.ColumnName.Equals(
                                    groupBy.ColumnName,
                                    StringComparison.OrdinalIgnoreCase)).Title));
                }
                else
                {
                    finalColumns.Insert(
                        0, new DataColumnDefinition(groupBy.ColumnName, availableColumns[groupBy.ColumnName]));
                }

                return finalColumns;
            }
            else if (IsDynamicFilter && this.Configuration.GroupBy.Enabled())
            {
                GroupByOperation groupBy = this.Configuration.GroupBy;

                return this.GetDataFromStorage(ChartConfiguration, null, 1).Columns.OfType<DataColumn>().Select(
                    column =>
                    {
                        // The Date/Time test compares the type text from availableColumns, not the
                        // DataColumn's DataType.
                        if (groupBy.ColumnName == column.ColumnName && availableColumns[groupBy.ColumnName] == "Date/Time")
                        {
                            // Year groups become System.Double, None and Day keep the data
                            // column's own type, and every other date part becomes System.String.
                            switch (this.Configuration.GroupBy.GroupDatesBy)
                            {
                                case GroupDatesPart.Year:
                                    return new DataColumnDefinition(
                                        column.ColumnName, "System.Double", column.Caption);
                                case GroupDatesPart.None:
                                case GroupDatesPart.Day:
                                    return new DataColumnDefinition(
                                        column.ColumnName, column.DataType.FullName, column.Caption);
                                default:
                                    return new DataColumnDefinition(
                                        column.ColumnName, "System.String", column.Caption);
                            }
                        }
                        else
                        {
                            return new DataColumnDefinition(
                                column.ColumnName, column.DataType.FullName, column.Caption);
                        }
                    }).ToList();
            }
            else if (this.Configuration.GroupBy.Enabled())
            {
                // Plain grouping reads no data. One System.Double column is described per
                // aggregate function, using its ColumnName and DisplayName, in function order.
                GroupByOperation groupBy = this.Configuration.GroupBy;

                IList<DataColumnDefinition> finalColumns = groupBy.Functions.Select(
                    i => new DataColumnDefinition(i.ColumnName, "System.Double", i.DisplayName)).ToList();

                // An aggregate-only group-by gets no category column. Otherwise the category
                // column is inserted first, exactly as in the split branch.
                if (!this.IsAggregateOnly(groupBy.ColumnName))
                {
                    if (
                        columns.Any(
                            i =>
                            i.ColumnName.Equals(groupBy.ColumnName,
                                                StringComparison.OrdinalIgnoreCase)))
                    {
                        finalColumns.Insert(
                            0,
                            new DataColumnDefinition(
                                groupBy.ColumnName,
                                availableColumns[groupBy.ColumnName],
                                columns.First(
                                    col =>
                                    col.ColumnName.Equals(
                                        groupBy.ColumnName,
                                        StringComparison.OrdinalIgnoreCase)).Title));
                    }
                    else
                    {
                        finalColumns.Insert(
                            0, new DataColumnDefinition(groupBy.ColumnName, availableColumns[groupBy.ColumnName]));
                    }
                }

                return finalColumns;
            }

            // Without grouping, the normalized columns are narrowed to the configured ViewFields
            // while keeping list column order. An empty ViewFields gives an empty result.
            return columns.Where(f => this.Configuration.ViewFields.Contains(f.ColumnName)).ToList();
        }

        /// <summary>
        ///   Connects to SharePoint list store
        /// </summary>
        /// <param name="values">Not used by list connector</param>
        /// <returns>
        ///   Information as per string value
        /// </returns>
        public override InfoResponse Connect(params object[] values)
        {
            // No connection is attempted here; every data method opens the list itself through
            // SPObjects. Success is reported with a localized message.
            return new InfoResponse(true, ChartsLocalizationHelper.Settings.GetLocalizedCommonString("WP_Charts_ConnectionSucceded"));
        }

        /// <summary>
        ///   Retrieves the names of SharePoint lists within any SharePoint site collection
        /// </summary>
        /// <returns>
        ///   List of entities
        /// </returns>
        public override IList<Entity> GetEntities()
        {
            // Collects the lists of the scoped web in which the resolved user can view items,
            // skipping hidden lists and the log list by title. Each entity holds the list title
            // and the list GUID as a string.
            var entities = new List<Entity>();
            try
            {
                var enumTypeval = !string.IsNullOrEmpty(this.Configuration.EntityScope)
                                      ? (eScopeTypes)Enum.Parse(typeof(eScopeTypes), this.Configuration.EntityScope)
                                      : eScopeTypes.CurrentSite;
                var webGuid = !string.IsNullOrEmpty(this.Configuration.Web)
                                  ? new Guid(this.Configuration.Web)
                                  : Guid.Empty;
                var siteGuid = !string.IsNullOrEmpty(this.Configuration.SiteCollection)
                                   ? new Guid(this.Configuration.SiteCollection)
                                   : Guid.Empty;
                // The site and web are opened inside the elevated delegate. SPSite objects obtain
                // elevated rights only when created within it, which is why CurrentSite reopens by
                // ID instead of reusing the SPContext objects.
                SPSecurity.RunWithElevatedPrivileges(delegate
                {
                SPSite site = null;
                SPWeb web = null;
                switch (enumTypeval)
                {
                    case eScopeTypes.ListUrl:
                        site = new SPSite(this.Configuration.ListUrl);
                    web = site.OpenWeb();
                        break;
                    case eScopeTypes.CurrentSite:
                        site = new SPSite(SPContext.Current.Site.ID);
                    web = site.OpenWeb(SPContext.Current.Web.ID);
                        break;
                    case eScopeTypes.Others:
                        site = new SPSite(siteGuid);
                    web = site.AllWebs[webGuid];
                        break;
                }

                // The user is resolved the same way as in GetViews, with the context user as
                // fallback.
                SPUser user = null;
                string loginName = string.Empty;
                try
                {
                    loginName = SharePointUtils.GetModifiedLoginName(SPContext.Current.Web.CurrentUser.LoginName, site.WebApplication.UseClaimsAuthentication);
                    user = web.SiteUsers[loginName];
                }
                catch (System.Exception ex)
                {
                    user = SPContext.Current.Web.CurrentUser;
                }
                    foreach (SPList list in web.Lists)
                    {
                        // A failure while testing one list is logged with the web part ID and that
                        // list is skipped, so one list that cannot be read does not end the
                        // enumeration.
                        try
                        {
                            // The test needs ViewListItems rather than the Open permission that
                            // GetViews uses, so lists whose items the user cannot read are left
                            // out.
                            if(list.DoesUserHavePermissions(user, SPBasePermissions.ViewListItems) && !list.Hidden && list.Title!=Logs.LogManager.LogListTitle)
                            entities.Add(new Entity(list.Title, list.ID.ToString()));
                        }
                        catch(Exception ex)
                        {
                            Logs.LogManager.LogException(ex, ChartsLocalizationHelper.Settings.GetLocalizedCommonString("Exception_ListPermission"), Configuration.WebPartId, "GetEntities");
                        }
                    }
                    web.Dispose();
                    site.Dispose();
                });
            }
            catch (Exception ex)
            {
                // Any other failure is rethrown as the charts exception with a localized message
                // and the original as inner exception; this includes a bad scope name or GUID and
                // a failed site open.
                throw new WeltetiaChartsException(ChartsLocalizationHelper.Settings.GetLocalizedCommonString("Exception_ListEnum"), ex);
            }

            return entities;
        }

        /// <summary>
        /// Get the Folders in the List Entity
        /// </summary>
        /// <returns>Returns webfolder</returns>
        public override WebFolder GetWebFolder()
        {
            // Builds a tree of the list's folders, starting at the root folder. For the Others
            // scope the tree is read as the resolved user rather than the elevated account.
            var enumTypeval = !string.IsNullOrEmpty(this.Configuration.EntityScope) ? (eScopeTypes)Enum.Parse(typeof(eScopeTypes), this.Configuration.EntityScope) : eScopeTypes.CurrentSite;
            var webGuid = !string.IsNullOrEmpty(this.Configuration.Web) ? new Guid(this.Configuration.Web) : Guid.Empty;
            var siteGuid = !string.IsNullOrEmpty(this.Configuration.SiteCollection) ? new Guid(this.Configuration.SiteCollection) : Guid.Empty;
            Guid listID = new Guid(this.Configuration.Entity);
            WebFolder folderList = null;
            SPSite site = null;
            SPWeb web = null;
            SPUserToken userToken = null;

            try
            {
                // Only the Others scope opens its site under elevation. ListUrl and CurrentSite
                // open the site with the caller's own credentials.
                switch (enumTypeval)
                {
                    case eScopeTypes.ListUrl:
                        site = new SPSite(Configuration.ListUrl);
                        web = site.OpenWeb();
                        break;

                    case eScopeTypes.CurrentSite:
                        site = new SPSite(SPContext.Current.Site.ID);
                        web = site.OpenWeb(SPContext.Current.Web.ID);
                        break;
                    case eScopeTypes.Others:
                        // The site and web are assigned to the outer locals from inside the
                        // delegate, so the finally block below still disposes them.
                        SPSecurity.RunWithElevatedPrivileges(
                    delegate
                    {
                        site = new SPSite(siteGuid);
                        web = site.AllWebs[webGuid];
                    });
                
                        break;
                }

                // loginName starts as the lower-cased context login, so the Others branch has a
                // name to look up even if the claims adjustment below throws.
                SPUser user = SPContext.Current.Web.CurrentUser;
                string loginName = SPContext.Current.Web.CurrentUser.LoginName.ToLower();
                try
                {
                    loginName = SharePointUtils.GetModifiedLoginName(SPContext.Current.Web.CurrentUser.LoginName, site.WebApplication.UseClaimsAuthentication);
                    user = web.SiteUsers[loginName];
                }
                catch (System.Exception ex)
                {
                    user = SPContext.Current.Web.CurrentUser;
                }
                // For another site collection, the elevated objects are swapped for ones opened
                // with the resolved user's token. The token is read under elevation from AllUsers,
                // the elevated web and site are disposed, and the site is reopened with the token,
                // so later reads run as that user.
                if (enumTypeval == eScopeTypes.Others)
                {
                    SPSecurity.RunWithElevatedPrivileges(
                    delegate
                    {
                        userToken = web.AllUsers[loginName].UserToken;
                    });
                    if (web != null)
                    {
                        web.Dispose();
                    }

                    if (site != null)
                    {
                        site.Dispose();
                    }

                    site = new SPSite(siteGuid, userToken);
                    web = site.OpenWeb(webGuid);
                }
                // Entity holds the list GUID; the lookup uses whichever web the scope handling
                // left open.
                SPList list = web.Lists[listID];
                // Without Open permission the method returns null rather than an empty tree.
                if (list.DoesUserHavePermissions(user, SPBasePermissions.Open))
                {
                    folderList = new WebFolder(list.RootFolder, true);
                    // Breadth-first walk: each dequeued folder's subfolders become its children
                    // and are queued in turn, so the whole hierarchy is visited level by level.
                    Queue<WebFolder> queue = new Queue<WebFolder>();
                    queue.Enqueue(folderList);

                    while (queue.Count > 0)
                    {
                        WebFolder root = queue.Dequeue();

                        foreach (SPFolder folder in root.GetFolder().SubFolders)
                        {
                            // Folders named Item or Attachments, in any case, are left out
                            // together with everything under them, because they are never queued.
                            if (!folder.Name.Equals("Item", StringComparison.OrdinalIgnoreCase) &&
                                !folder.Name.Equals("Attachments", StringComparison.OrdinalIgnoreCase))
                            {
                                WebFolder nwFolder = new WebFolder(folder);
                                root.children.Add(nwFolder);
                                queue.Enqueue(nwFolder);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Every failure is wrapped in a plain Exception whose message joins the localized
                // text with the inner message.
                throw new Exception(ChartsLocalizationHelper.Settings.GetLocalizedCommonString("Exception_UnaletoFetchFolderFromList") + ex.Message, ex);
            }
            finally
            {
                // Runs for every scope, including the token-opened site and web of the Others
                // branch.
                if (site != null)
                {
                    site.Dispose();
                }

                if (web != null)
                {
                    web.Dispose();
                }
            }
                 
            return folderList;
        }

        /// <summary>
        /// Gets the data for suggestion.
        /// </summary>
        /// <param name="fieldName">Name of the field.</param>
        /// <param name="chartConfig">The chart config.</param>
        /// <returns>List of distinct values</returns>
        protected override List<string> GetDataForSuggestion(string fieldName, ChartConfiguration chartConfig)
        {
            // Reads one field of the configured list and returns up to 500 distinct values as
            // strings. The view's row limit and scope and the folder setting are honoured, but the
            // configured filter operations are not applied.
            DataTable data = null;

            SPObjects spObjects = null;
            SPWeb web = null;
            SPList list = null;
            var folderUrl = string.Empty;
            var dataRecursive = string.Empty;
            try
            {
                var listId = new Guid(this.Configuration.Entity);
                // SPObjects opens the configured web and also supplies the folder URL and
                // recursion flag used by BuildQueryWithFolder below.
                spObjects = new SPObjects(this.Configuration);
                web = spObjects.SPWeb;
                folderUrl = spObjects.FolderUrl;
                dataRecursive = spObjects.GetDataRecursive;
                list = web.Lists[listId];
                SPUser user = SPContext.Current.Web.CurrentUser;
                // Callers with a login need ViewListItems on the list, checked against their
                // site-user account. When there is no user or no login, the list's anonymous
                // permission mask must include ViewListItems. Either failure throws the
                // access-denied exception with the list title appended to the message.
                if (user != null && user.LoginName != null)
                {
                    string loginName = SPContext.Current.Web.CurrentUser.LoginName.ToLower();
                    try
                    {
                        loginName = SharePointUtils.GetModifiedLoginName(SPContext.Current.Web.CurrentUser.LoginName, web.Site.WebApplication.UseClaimsAuthentication);
                        user = web.SiteUsers[loginName];
                    }
                    catch (System.Exception ex)
                    {
                        user = SPContext.Current.Web.CurrentUser;
                    }

                    if (!list.DoesUserHavePermissions(user, SPBasePermissions.ViewListItems))
                    {
                        throw new WeltetiaChartAccessDeniedException(ChartsLocalizationHelper.Settings.GetLocalizedCommonString("Exception_ListAccessDenied") + list.Title);
                    }
                }
                else if ((list.AnonymousPermMask64 & SPBasePermissions.ViewListItems) != SPBasePermissions.ViewListItems)
                {
                    throw new WeltetiaChartAccessDeniedException(ChartsLocalizationHelper.Settings.GetLocalizedCommonString("Exception_ListAnnonymousDenied") + list.Title);
                }

                var isExternalList = SharePointUtils.IsExternalList(list);
                var query = new SPQuery();
                // When the non-normalized transform dictionary holds fieldName, the mapped name
                // goes into the FieldRef; otherwise fieldName is used as is. ViewFields therefore
                // holds a single FieldRef.
                var columns = ListDataHelper.GetTransformDictionary(false, this.Columns);
                if (columns != null)
                {
                    query.ViewFields = CAML.FieldRef(columns.ContainsKey(fieldName) ? columns[fieldName] : fieldName);
                }
                else
                {
                    query.ViewFields = CAML.FieldRef(fieldName);
                }

                // Only the selected view's row limit and scope are taken from it here; its filter
                // is not.
                if (!string.IsNullOrEmpty(this.Configuration.View))
                {
                    SPView view = list.Views[new Guid(this.Configuration.View)];
                    string scope = this.GetViewScope(view);
                    // Only a non-paged view passes its row limit on. For a paged view RowLimit is
                    // not set here.
                    if (!view.Paged)
                    {
                        query.RowLimit = view.RowLimit;
                    }

                    if (!string.IsNullOrEmpty(scope))
                    {
                        query.ViewAttributes = scope;
                    }
                }

                // Folder scoping runs after the view scope, so a recursive folder setting replaces
                // the view's ViewAttributes.
                this.BuildQueryWithFolder(web, folderUrl, dataRecursive, ref query);

               
                // External lists that have a DateTime field are not read here. data then stays
                // null, which leads to the no-result exception below.
                if (!isExternalList || !ListDataHelper.ExternalListHasDateTimeField(list))
                {
                    data = spObjects.GetDataTableForCurrentUser(listId, query, 0, this.Columns);
                }

                // The exception carries the view fields and the query text in AdditionalInfo.
                if (data == null)
                {
                    var additionalInfo = "View fields: " + query.ViewFields + Environment.NewLine + "Filter query: " + query.Query;
                    var exception = new WeltetiaChartsException(String.Format(ChartsLocalizationHelper.Settings.GetLocalizedString("WP_CurrentSettingProducedNoresultMsg"))) { AdditionalInfo = additionalInfo };
                    throw exception;
                }

                // Grouping is applied only when the dynamic filter targets chart fields and dates
                // are grouped by some part, so the suggested values are the grouped ones.
                if (chartConfig.DynamicFilterConfiguration.FilterType
                    == DynamicFilterType.FilterOnChartField
                    && this.Configuration.GroupBy.Enabled() && this.Configuration.GroupBy.GroupDatesBy != GroupDatesPart.None)
                {
                    data = DataTableHelper.ApplyGroupBy(data, this.Configuration.GroupBy, chartConfig);
                }
            }
            finally
            {
                // The web from SPObjects is disposed explicitly before SPObjects itself, and both
                // locals are cleared afterwards.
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
            try
            {
                // GetDistinctElements is given a cap of 500. An ArgumentOutOfRangeException from
                // it is reported as the suggestion-limit exception, so a field with too many
                // values is told apart from other failures.
                return data.GetDistinctElements<string>(fieldName, 500);
            }
            catch (ArgumentOutOfRangeException)
            {
                throw new WeltetiaSuggestionLimitExceededException();
            }
        }

        /// <summary>
        ///   Uses CAML query to retrieve data from list provider.
        ///   Read configured Filter, Grouping, Split By and Top operation to apply on queried data.
        /// </summary>
        /// <param name="ChartConfiguration">The chart configuration.</param>
        /// <param name="consumedWebPartConnection">The consumed web part connection.</param>
        /// <returns>
        ///   <see cref="DataTable" /> based on aggregated,
        ///   filtered and grouped values of list items
        /// </returns>
        protected override DataTable GetDataFromStorage(ChartConfiguration ChartConfiguration, IList<Helpers.ConnectionInformation> consumedWebPartConnection)
        {
            // Passes 0 as the record count; GetColumnsToView calls the three-argument overload
            // with 1 instead.
            return this.GetDataFromStorage(ChartConfiguration, consumedWebPartConnection, 0);
        }

        /// <summary>
        /// Gets the data from storage.
        /// </summary>
        /// <param name="ChartConfiguration">The chart configuration.</param>
        /// <param name="consumedWebPartConnection">The consumed web part connection.</param>
        /// <param name="TotalDataToRead">The records to read.</param>
        /// <returns>Required data table</returns>
        protected DataTable GetDataFromStorage(ChartConfiguration ChartConfiguration, IList<Helpers.ConnectionInformation> consumedWebPartConnection, int TotalDataToRead)
        {
            // This is the main read path. Each step edits the same SPQuery, in this order:
            // permission check, view fields, Where from filters and parameters, connection
            // filters, sort, view row limit and scope, folder scope, and a record limit for Top.
            // The resulting table is then padded with empty records, grouped or split, pruned, and
            // trimmed to Top rows.
            DataTable data = null;

            SPObjects spObjects = null;
            SPWeb oWeb = null;
            SPList list = null;
            var folderUrl = string.Empty;
            var dataRecursive = string.Empty;
            var isExternalList = false;
            var limitToTop = false;
            try
            {
                // Entity must hold the list GUID. When it is empty, new Guid throws, and the catch
                // below turns that into the argument exception.
                var listId = new Guid(this.Configuration.Entity);
                spObjects = new SPObjects(this.Configuration);
                oWeb = spObjects.SPWeb;
                folderUrl = spObjects.FolderUrl;
                dataRecursive = spObjects.GetDataRecursive;
                list = oWeb.Lists[listId];
                SPUser user = SPContext.Current.Web.CurrentUser;
                string loginName = string.Empty;
                // Users are resolved and permissions checked with the same rules as
                // GetDataForSuggestion. The access-denied exception raised here is the only one
                // the catch below rethrows untouched.
                if (user != null && user.LoginName != null)
                {
                    loginName = SPContext.Current.Web.CurrentUser.LoginName.ToLower();
                    try
                    {
                        loginName = SharePointUtils.GetModifiedLoginName(SPContext.Current.Web.CurrentUser.LoginName, oWeb.Site.WebApplication.UseClaimsAuthentication);
                        user = oWeb.SiteUsers[loginName];
                    }
                    catch (System.Exception ex)
                    {
                        user = SPContext.Current.Web.CurrentUser;
                    }

                    if (!list.DoesUserHavePermissions(user, SPBasePermissions.ViewListItems))
                    {
                        throw new WeltetiaChartAccessDeniedException(ChartsLocalizationHelper.Settings.GetLocalizedCommonString("Exception_ListAccessDenied") + list.Title);
                    }
                }
                else if ((list.AnonymousPermMask64 & SPBasePermissions.ViewListItems) != SPBasePermissions.ViewListItems)
                {
                    throw new WeltetiaChartAccessDeniedException(ChartsLocalizationHelper.Settings.GetLocalizedCommonString("Exception_ListAnnonymousDenied") + list.Title);
                }

                // Remembered for the fetch step, which picks a separate read path for external
                // lists.
                isExternalList = SharePointUtils.IsExternalList(list);
                var query = new SPQuery();
                // viewFields is kept in a local because the external-list path passes it again to
                // BuildDataTable to choose the table's columns.
                var viewFields = this.GetViewFields();
                query.ViewFields = viewFields;
                
                // With a view selected, the view's Where, after its current-user conditions are
                // rewritten, is merged with the configured filters; otherwise only the filters are
                // used. ApplyParameters then replaces the parameter placeholders in the combined
                // CAML. Dynamic filter operations are left out when the dynamic filter works on
                // chart fields.
                query.Query = (string)this.ApplyParameters(
                    string.IsNullOrEmpty(this.Configuration.View) 
                    ? this.BuildFilterQuery(ChartConfiguration.DynamicFilterConfiguration.FilterType == DynamicFilterType.FilterOnChartField)
                    : this.BuildFilterQuery(list.Views[new Guid(this.Configuration.View)], ChartConfiguration.DynamicFilterConfiguration.FilterType == DynamicFilterType.FilterOnChartField));
                
                // Connection filters are added after the parameters are applied, so their values
                // are not treated as parameter placeholders.
                if (consumedWebPartConnection != null)
                {
                    foreach (Helpers.ConnectionInformation webPart in consumedWebPartConnection)
                    {
                        // Connection values go through XmlEncode in place before they are embedded
                        // in CAML, so the caller's objects hold the encoded text afterwards.
                        // Multi-valued connections are read from ConsumedMultiValue, which this
                        // loop does not touch.
                        webPart.Value = XMLHelper.XmlEncode(Convert.ToString(webPart.Value));
                    }

                    // The helper chain removes from consumedWebPartConnection the connections
                    // whose field is not in the list, and it also removes the first connection, so
                    // the caller's list is changed by this call.
                    query.Query = this.ModifyListQueryForCosumers(query.Query, list.Fields, consumedWebPartConnection);
                }

                // The CAML sort is added only without grouping. Grouped data is sorted in memory
                // after aggregation instead.
                if (!this.Configuration.GroupBy.Enabled())
                {
                    query.Query = this.ModifyListQueryForSorting(query.Query, list.Fields, ChartConfiguration);
                }

                // The view's GUID is parsed again here, so Configuration.View must hold GUID text
                // for both steps.
                if (!string.IsNullOrEmpty(this.Configuration.View))
                {
                    SPView view = list.Views[new Guid(this.Configuration.View)];

                    string scope = this.GetViewScope(view);
                    // Only a non-paged view passes its row limit on. The view's scope attribute,
                    // if any, becomes the query's ViewAttributes.
                    if (!view.Paged)
                    {
                        query.RowLimit = view.RowLimit;
                    }

                    if (!string.IsNullOrEmpty(scope))
                    {
                        query.ViewAttributes = scope;
                    }
                }
                
                // Folder scoping comes after the view scope, so when recursion is requested it
                // overwrites ViewAttributes with Scope='Recursive'.
                this.BuildQueryWithFolder(oWeb, folderUrl, dataRecursive, ref query);

                // A record-count Top without grouping is pushed into the query as RowLimit when no
                // view limit is set or the view limit is not smaller. Example: view limit 30 and
                // Top 10 give RowLimit 10 and limitToTop true. View limit 5 and Top 10 keep 5, and
                // Top is then applied to the table, where it changes nothing.
                if (!this.Configuration.GroupBy.Enabled() && this.Configuration.TopOperation != null && this.Configuration.TopOperation.TopValue > 0
                    && this.Configuration.TopOperation.TopFormat == TopValueFormat.Records)
                {
                    if (query.RowLimit == 0 || query.RowLimit >= this.Configuration.TopOperation.TopValue)
                    {
                        query.RowLimit = (uint)this.Configuration.TopOperation.TopValue;
                        limitToTop = true;
                    }
                }
                
                // External lists with a DateTime field are read as an item collection and turned
                // into a table by BuildDataTable. Their columns are then renamed with the
                // normalized transform dictionary. Every other list goes through the SPObjects
                // DataTable read, with the record count and the cached columns.
                if (isExternalList && ListDataHelper.ExternalListHasDateTimeField(list))
                {
                    SPListItemCollection tmpResult = spObjects.GetDataTableForExternalList(listId, query, TotalDataToRead);
                    data = this.BuildDataTable(tmpResult, viewFields);
                    ListDataHelper.RenameDataTableColumns(data, ListDataHelper.GetTransformDictionary(true, Columns));
                }
                else
                {
                    data = spObjects.GetDataTableForCurrentUser(listId, query, TotalDataToRead, this.Columns);
                }

                // A null table ends the read with the no-result exception, whose AdditionalInfo
                // holds the view fields and query text for diagnosis.
                if (data == null)
                {
                    var additionalInfo = "View fields: " + query.ViewFields + Environment.NewLine + "Filter query: " + query.Query;
                    var exception = new WeltetiaChartsException(String.Format(ChartsLocalizationHelper.Settings.GetLocalizedString("WP_CurrentSettingProducedNoresultMsg"))) { AdditionalInfo = additionalInfo };
                    throw exception;
                }

                // Padding happens only when the first filter operation asks for empty records. The
                // operation passed along is the first one of type Last, Current, Range or
                // CurrentLast, and it is null when there is none.
                if (this.Configuration.FilterOperations.Count() > 0 && this.Configuration.FilterOperations[0].AddEmptyRecords)
                {
                    Operation filterOperation = this.Configuration.FilterOperations.FirstOrDefault(x => x.Type == OperationType.Last || x.Type == OperationType.Current || x.Type == OperationType.Range || x.Type == OperationType.CurrentLast);
                    data = DataProviderBase.AddEmptyRecords(data, filterOperation);
                }

                // Split and group are exclusive, chosen by SplitEnabled. After either one, the
                // table is sorted on the chart's category sort settings, because the CAML sort was
                // skipped for grouped reads.
                if (this.Configuration.GroupBy.Enabled())
                {
                    if (this.Configuration.GroupBy.SplitEnabled())
                    {
                        data = DataTableHelper.ApplySplitBy(data, this.Configuration.GroupBy, ChartConfiguration);
                    }
                    else
                    {
                        data = DataTableHelper.ApplyGroupBy(data, this.Configuration.GroupBy, ChartConfiguration);
                    }
                        
                    // Added Sorting the Data Table
                    data = this.SortDataTable(ChartConfiguration.Categories.SortColumn, ChartConfiguration.Categories.Sort, ChartConfiguration.Categories.ColumnName, data, this.Columns);
                }
                else
                {
                    // Without grouping, columns that are not selected for the chart are removed
                    // from the table.
                    this.RemoveNotSelectedColumns(data);
                }

                // The in-memory Top runs whenever the record limit was not already put into the
                // query; this covers every percentage Top and every grouped result. A percentage
                // is taken of the final row count and rounded with Math.Round, which rounds halves
                // to even. Example: 37 rows at 10% give 3.7, so 4 rows; 5 rows at 10% give 0.5,
                // which rounds to 0 and is raised to 1 by the guard.
                if (!limitToTop && this.Configuration.TopOperation != null && this.Configuration.TopOperation.TopValue > 0)
                {
                    int topValue = this.Configuration.TopOperation.TopValue;
                    if (this.Configuration.TopOperation.TopFormat == TopValueFormat.Percentage)
                    {
                        topValue = (int)Math.Round((data.Rows.Count * this.Configuration.TopOperation.TopValue) / 100d);
                    }

                    data = data.GetTopRows(topValue > 0 ? topValue : 1);
                }
            }
            catch (Exception ex)
            {
                // The access-denied exception passes through unchanged and is not logged.
                if (ex is WeltetiaChartAccessDeniedException) { throw; }
                else
                {
                    // With no list configured, the failure surfaces as the argument exception that
                    // GetArgumentException throws.
                    if (string.IsNullOrEmpty(Configuration.Entity))
                    {
                        var exp = GetArgumentException();
                        if (exp != null)
                        {
                            throw exp;
                        }
                    }

                    // A charts exception whose AdditionalInfo starts with Invalid GroupBy carries
                    // internal field names after it, separated by ~. Each of those names is
                    // replaced in the message by the list field's title. Example: Invalid
                    // GroupBy~Due_x0020_Date, with a field titled Due Date, turns that internal
                    // name in the message into Due Date before the exception is rethrown with the
                    // original as its inner exception.
                    WeltetiaChartsException argument = ex as WeltetiaChartsException;
                    if (argument != null && !string.IsNullOrEmpty(argument.AdditionalInfo))
                    {
                        // Both array entries are '~', so this is a plain split on '~' with empty
                        // pieces dropped.
                        string[] columnDetails = argument.AdditionalInfo.Split(new char[2] { '~', '~' }, StringSplitOptions.RemoveEmptyEntries);
                        if (columnDetails[0] == "Invalid GroupBy")
                        {
                            string description = argument.Message;
                            for (int counter = 1, counterLength = columnDetails.Length; counter < counterLength; counter++)
                            {
                                description = description.Replace(columnDetails[counter], list.Fields.GetFieldByInternalName(columnDetails[counter]).Title);
                            }

                            throw new WeltetiaChartsException(description, argument);
                        }
                    }

                    // Everything else is logged with the web part ID and rethrown with its
                    // original stack.
                    Logs.LogManager.LogException(ex, "List Data Error", Configuration.WebPartId, "GetDataFromStorage1()");
                    throw;
                }
            }
            finally
            {
                // The web and SPObjects are disposed on every exit path, and both locals are
                // cleared.
                if (oWeb != null)
                {
                    oWeb.Dispose();
                }

                if (spObjects != null)
                {
                    spObjects.Dispose();
                }

                oWeb = null;
                spObjects = null;
            }

            return data;
        }

        /// <summary>
        /// Throws the list data source argument exception with a localized message; it does not
        /// return.
        /// </summary>
        private Exception GetArgumentException()
        {
            throw new ListDataSourceArgumentException(ChartsLocalizationHelper.Settings.GetLocalizedString("Exception_ChartsettingCouldntBeSaved"));
        }

        /// <summary>
        ///   Gets the data from storage with option to exclude filtering,
        ///   grouping, operation, top rows and choose column for query
        /// </summary>
        /// <param name="includeFiltering">indicates filter will be applied</param>
        /// <param name="includeGrouping">indicates grouping will be applied</param>
        /// <param name="includeSelectedFields">indicates selected fields applied</param>
        /// <param name="includeTop">indicates top operation should be applied</param>
        /// <param name="ChartConfiguration">
        ///   chart configuration object to aggregate
        /// </param>
        /// <returns> Custom sharepoint list column object </returns>
        protected override DataTable GetDataFromStorage(bool includeFiltering, bool includeGrouping, bool includeSelectedFields, bool includeTop, ChartConfiguration ChartConfiguration)
        {
            // Flag-driven variant of the read. includeFiltering adds the Where and the view's
            // limits, includeSelectedFields adds the view fields and the matching column pruning,
            // includeGrouping adds the group or split step, and includeTop adds the sort and the
            // Top limit. Unlike the main path it makes no permission check, applies no connection
            // filters, and uses a different no-data message.
            DataTable data = null;

            string folderUrl = string.Empty;
            string dataRecursive = string.Empty;
            bool limitToTop = false;
            SPWeb oWeb = null;
            SPObjects spObjects = null;
            try
            {
                Guid listId = new Guid(Configuration.Entity);
                spObjects = new SPObjects(Configuration);
                oWeb = spObjects.SPWeb;
                folderUrl = spObjects.FolderUrl;
                dataRecursive = spObjects.GetDataRecursive;
                SPList list = oWeb.Lists[listId];
                bool isExternalList = SharePointUtils.IsExternalList(list);
                SPQuery query = new SPQuery();
                // Without selected fields ViewFields stays empty, and the external-list path then
                // builds its columns from all normalized list columns.
                string viewFields = includeSelectedFields ? this.GetViewFields() : string.Empty;
                query.ViewFields = viewFields;
                // The view's row limit and scope are applied only when filtering is requested.
                if (includeFiltering)
                {
                    if (!string.IsNullOrEmpty(this.Configuration.View))
                    {                        
                        var view = list.Views[new Guid(this.Configuration.View)];
                        query.Query = (string)this.ApplyParameters(this.BuildFilterQuery(view, ChartConfiguration.DynamicFilterConfiguration.FilterType == DynamicFilterType.FilterOnChartField));                        
                        if (!view.Paged)
                        {
                            query.RowLimit = view.RowLimit;
                        }

                        var scope = GetViewScope(view);
                        if (!string.IsNullOrEmpty(scope))
                        {
                            query.ViewAttributes = scope;
                        }
                       
                    }
                    else
                    {
                        // Without a view, only the configured filter operations, with parameters
                        // applied, make up the query.
                        query.Query = (string)this.ApplyParameters(this.BuildFilterQuery(ChartConfiguration.DynamicFilterConfiguration.FilterType == DynamicFilterType.FilterOnChartField));
                    }
                }

                if (includeTop)
                {
                    // The sort and the record limit are both skipped when grouping will be
                    // applied, since grouped data is sorted and trimmed after aggregation.
                    if(!includeGrouping || !this.Configuration.GroupBy.Enabled())
                    query.Query = this.ModifyListQueryForSorting(query.Query, list.Fields, ChartConfiguration);
                }

                if (includeTop)
                {
                    if (!includeGrouping || !this.Configuration.GroupBy.Enabled())
                    {
                        if (this.Configuration.TopOperation != null && this.Configuration.TopOperation.TopValue > 0
                            && this.Configuration.TopOperation.TopFormat == TopValueFormat.Records)
                        {
                            // Same rule as the main path: RowLimit becomes the Top count unless
                            // the view's limit is already smaller.
                            if (query.RowLimit == 0 || query.RowLimit >= this.Configuration.TopOperation.TopValue)
                            {
                                query.RowLimit = (uint)this.Configuration.TopOperation.TopValue;
                                limitToTop = true;
                            }
                        }
                    }
                }

                // With every content flag off and an existing view, the view's own query text
                // replaces everything built so far, including any sort and row limit added for
                // includeTop. Parameters and the current-user rewrite are not applied to it, but
                // its row limit, scope and folder scoping are still set.
                if (!includeFiltering && !includeGrouping && !includeSelectedFields && !string.IsNullOrEmpty(Configuration.View) && list.Views.Contains(new Guid(Configuration.View)))
                {
                    SPView oView = list.Views[new Guid(Configuration.View)];
                    SPQuery viewQuery = new SPQuery();
                    viewQuery.Query = oView.Query;
                    if (!oView.Paged)
                    {
                        viewQuery.RowLimit = oView.RowLimit;
                    }

                    string scope = this.GetViewScope(oView);
                    if (!string.IsNullOrEmpty(scope))
                    {
                        viewQuery.ViewAttributes = scope;
                    }

                    this.BuildQueryWithFolder(oWeb, folderUrl, dataRecursive, ref viewQuery);
                    query = viewQuery;
                }
                else
                {
                    // Folder scoping for the query built from the flags, again applied after any
                    // view scope so that recursion wins.
                    this.BuildQueryWithFolder(oWeb, folderUrl, dataRecursive, ref query);
                }
                if (isExternalList && ListDataHelper.ExternalListHasDateTimeField(list))
                {
                    // Both read paths use a record count of 0 in this method.
                    SPListItemCollection tmpResult = spObjects.GetDataTableForExternalList(listId, query, 0);
                    data = this.BuildDataTable(tmpResult, viewFields);
                    ListDataHelper.RenameDataTableColumns(data, ListDataHelper.GetTransformDictionary(true, Columns));
                }
                else
                {
                    data = spObjects.GetDataTableForCurrentUser(listId, query, 0, this.Columns);
                }

                if (data == null)
                {
                    var additionalInfo = "View fields: " + query.ViewFields + Environment.NewLine + "Filter query: " + query.Query;
                    // Same null check as the main path, but with the no-data-to-display message.
                    var exception = new WeltetiaChartsException(String.Format(ChartsLocalizationHelper.Settings.GetLocalizedString("WP_Chart_NodataTodisplayMsg"))) { AdditionalInfo = additionalInfo };
                    throw exception;
                }

                if (this.Configuration.FilterOperations.Count() > 0 && this.Configuration.FilterOperations[0].AddEmptyRecords)
                {
                    Operation filterOperation = this.Configuration.FilterOperations.FirstOrDefault(x => x.Type == OperationType.Last || x.Type == OperationType.Current || x.Type == OperationType.Range || x.Type == OperationType.CurrentLast);
                    data = DataProviderBase.AddEmptyRecords(data, filterOperation);
                }

                // Grouping needs both the flag and a configured group-by. Otherwise
                // RemoveNotSelectedColumns prunes according to includeSelectedFields.
                if (includeGrouping && this.Configuration.GroupBy.Enabled())
                {
                    if (this.Configuration.GroupBy.SplitEnabled())
                    {
                        data = DataTableHelper.ApplySplitBy(data, this.Configuration.GroupBy, ChartConfiguration);
                    }
                    else
                    {
                        data = DataTableHelper.ApplyGroupBy(data, this.Configuration.GroupBy, ChartConfiguration);
                    }

                    data = this.SortDataTable(ChartConfiguration.Categories.SortColumn, ChartConfiguration.Categories.Sort, ChartConfiguration.Categories.ColumnName, data, this.Columns);
                }
                else
                {
                    this.RemoveNotSelectedColumns(data, includeSelectedFields);
                }

                // Same percentage rounding and minimum of one row as the main path, but only when
                // includeTop is set.
                if (includeTop && !limitToTop && this.Configuration.TopOperation != null && this.Configuration.TopOperation.TopValue > 0)
                {
                    int topValue = this.Configuration.TopOperation.TopValue;
                    if (this.Configuration.TopOperation.TopFormat == TopValueFormat.Percentage)
                    {
                        topValue = (int)Math.Round((data.Rows.Count * this.Configuration.TopOperation.TopValue) / 100d);
                    }

                    data = data.GetTopRows(topValue > 0 ? topValue : 1);
                }
            }
            catch (Exception ex)
            {
                // There is no access-denied special case here: after the empty-Entity check, every
                // failure is logged and rethrown.
                if (string.IsNullOrEmpty(Configuration.Entity))
                {
                    var exp = GetArgumentException();
                    if (exp != null)
                    {
                        throw exp;
                    }
                }
                Logs.LogManager.LogException(ex, "List Data Error", Configuration.WebPartId, "GetDataFromStorage2()");
                throw;
            }
            finally
            {
                if (oWeb != null)
                {
                    oWeb.Dispose();
                }

                if (spObjects != null)
                {
                    spObjects.Dispose();
                }

                oWeb = null;
                spObjects = null;
            }


            return data;
        }

        /// <summary>
        ///   Gets the data from storage with option to cover folder and recursive data.
        ///   It will give all the columns from a give list regardless of defined views.
        /// </summary>
        /// <param name="folderUrl">rooted path of folder</param>
        /// <param name="getDataRecursive">
        ///   option to read data from child of rooted folder
        /// </param>     
        /// <returns> Data Table with all valid columns and data </returns>
        public override DataTable GetDataFromFolder(string folderUrl, string getDataRecursive)
        {
            // Reads list items from a given folder, recursively when getDataRecursive is true. It
            // uses an SPObjects built with that folder instead of the configured one.
            DataTable data = null;
            bool isExternalList = false;
            SPWeb oWeb = null;
            SPObjects spObjects = null;
            try
            {
                Guid listId = new Guid(Configuration.Entity);
                spObjects = new SPObjects(Configuration, folderUrl, getDataRecursive);
                oWeb = spObjects.SPWeb;
                SPList list = oWeb.Lists[listId];
                SPQuery query = new SPQuery();
                string viewFields = this.GetViewFields();
                query.ViewFields = viewFields;
                // When the configured view exists, a new query holding only the view's query text
                // replaces the one carrying the view fields. The view's row limit and scope are
                // not copied into it.
                if (!string.IsNullOrEmpty(Configuration.View) && list.Views.Contains(new Guid(Configuration.View)))
                {
                    SPQuery viewQuery = new SPQuery();
                    viewQuery.Query = list.Views[new Guid(Configuration.View)].Query;
                    // The folder URL and recursion flag come back from SPObjects, which received
                    // them from the arguments.
                    this.BuildQueryWithFolder(oWeb, spObjects.FolderUrl, spObjects.GetDataRecursive, ref viewQuery);
                    query = viewQuery;
                }
                else
                {
                    this.BuildQueryWithFolder(oWeb, spObjects.FolderUrl, spObjects.GetDataRecursive, ref query);
                }

                if (!isExternalList || !ListDataHelper.ExternalListHasDateTimeField(list))
                {
                    data = spObjects.GetDataTableForCurrentUser(listId, query, 0, this.Columns);
                }

                if (data == null)
                {
                    // Same null check and diagnostics as the other reads; here the catch below
                    // handles the resulting exception.
                    var additionalInfo = "View fields: " + query.ViewFields + Environment.NewLine + "Filter query: " + query.Query;
                    var exception = new WeltetiaChartsException(String.Format(ChartsLocalizationHelper.Settings.GetLocalizedString("WP_CurrentSettingProducedNoresultMsg"))) { AdditionalInfo = additionalInfo };
                    throw exception;
                }
            }
            catch (Exception ex)
            {
                // An empty Entity still surfaces as the argument exception.
                if (string.IsNullOrEmpty(Configuration.Entity))
                {
                    var exp = GetArgumentException();
                    if (exp != null)
                    {
                        throw exp;
                    }
                }

                // Other errors are logged and not rethrown. The method then returns data, which is
                // null whenever the exception came before the table was assigned, including the
                // no-result case.
                Logs.LogManager.LogException(ex, "List Data Error", Configuration.WebPartId, "GetDataFromFolder()");
                return data;
            }
            finally
            {
                // The web and SPObjects are disposed on every exit, including the return from the
                // catch block.
                if (oWeb != null)
                {
                    oWeb.Dispose();
                }

                oWeb = null;
                if (spObjects != null)
                {
                    spObjects.Dispose();
                }

                spObjects = null;
            }

            return data;
        }

        /// <summary>
        ///   Builds SP View field
        /// </summary>
        /// <returns> value of ViewFields for SP Query </returns>
        protected override string GetViewFields()
        {
            // An empty string is returned when grouping is on, leaving SPQuery.ViewFields empty.
            if (this.Configuration.GroupBy.Enabled())
            {
                return string.Empty;
            }

            // Likewise with no configured fields, ViewFields stays empty.
            if (this.Configuration.ViewFields.Count == 0)
            {
                return string.Empty;
            }

            StringBuilder viewFields = new StringBuilder();
            // Each configured field is mapped through the non-normalized transform dictionary and
            // emitted as a FieldRef in configuration order. Example: configured Project and
            // Amount, with Project mapped to Title, give FieldRefs for Title and Amount.
            var columns = ListDataHelper.GetTransformDictionary(false, this.Columns);
            if (columns != null)
            {
                foreach (string field in this.Configuration.ViewFields)
                {
                    viewFields.Append(CAML.FieldRef(columns.ContainsKey(field) ? columns[field] : field));
                }
            }
            else
            {
                // Without a dictionary the configured names are emitted unchanged.
                foreach (string field in this.Configuration.ViewFields)
                {
                    viewFields.Append(CAML.FieldRef(field));
                }
            }

            return viewFields.ToString();
        }

        /// <summary>
        ///   Returns CAML query with configured filters for SharePoint List
        ///   Based on Filter Operation defined for chart
        /// </summary>
        /// <param name="DynamicFilterOnChartField">
        ///   indicates whether dynamic filter chart values should be considered       
        /// </param>
        /// <returns>Complete CAML Query</returns>
        protected override string BuildFilterQuery(bool DynamicFilterOnChartField)
        {
            // Folds all configured filter operations into one CAML condition and wraps it in
            // Where. The result is empty when no operation contributes anything.
            string query = string.Empty;
            IDictionary<string, string> columns = ListDataHelper.GetTransformDictionary(false, this.Columns);
            // The filter operations in Configuration are renamed in place with the non-normalized
            // mapping before their CAML is generated, and renamed again with the normalized
            // mapping afterwards. The two rename calls must stay around the query building so the
            // operations end up in normalized form.
            this.RenameFilterOperations(columns);
            
            // Considering First Filter Operations should be processed in all cases.
            if (this.Configuration.FilterOperations.Count > 0)
            {
                if (DynamicFilterOnChartField)
                {
                    // Do not handle Dynamic Filter Operations
                    // Checking whether First Data is Dynamic
                    // If it's dynamic won't make and change with that query
                    // Because First Item can be Start Data of Query                   
                    if (string.IsNullOrEmpty(this.Configuration.FilterOperations[0].IsDynamicFilter)) {
                        query = this.OperationProvider.ProcessOperation(this.Configuration.FilterOperations[0]);
                    }
                    
                }
                else
                {
                    query = this.OperationProvider.ProcessOperation(this.Configuration.FilterOperations[0]);
                }
            }

            // The loop starts at 1 only when operation 0 produced CAML. If operation 0 was skipped
            // as dynamic, the loop begins at 0 and skips it again. Each later operation wraps the
            // query so far: LogicalType 0 uses the combine template, 1 uses the Or template, and
            // any other value throws. Example: A, B(0), C(1) gives the Or template of C filled
            // with the combine template of B filled with A.
            for (int i = string.IsNullOrEmpty(query) ? 0 : 1; i < this.Configuration.FilterOperations.Count; i++)
            {
                if (DynamicFilterOnChartField)
                {
                    // Do not handle Dynamic Filter Operations
                    if (string.IsNullOrEmpty(this.Configuration.FilterOperations[i].IsDynamicFilter))
                    {
                        if (this.Configuration.FilterOperations[i].LogicalType == "0")
                        {
                            query = string.IsNullOrEmpty(query) ? this.OperationProvider.ProcessOperation(this.Configuration.FilterOperations[i]) : this.OperationProvider.GetCombineOperation(this.OperationProvider.ProcessOperation(this.Configuration.FilterOperations[i])).Replace("{0}", query);
                        }
                        else if (this.Configuration.FilterOperations[i].LogicalType == "1")
                        {
                            query = string.IsNullOrEmpty(query) ? this.OperationProvider.ProcessOperation(this.Configuration.FilterOperations[i]) : this.OperationProvider.GetOrOperation(this.OperationProvider.ProcessOperation(this.Configuration.FilterOperations[i])).Replace("{0}", query);
                        }
                        else
                        {
                            throw new Exception(ChartsLocalizationHelper.Settings.GetLocalizedCommonString("Exception_InvalidFilterOption"));
                        }
                    }
                }
                else if (this.Configuration.FilterOperations[i].LogicalType == "0")
                {
                    query = string.IsNullOrEmpty(query) ? this.OperationProvider.ProcessOperation(this.Configuration.FilterOperations[i]) : this.OperationProvider.GetCombineOperation(this.OperationProvider.ProcessOperation(this.Configuration.FilterOperations[i])).Replace("{0}", query);
                }
                else if (this.Configuration.FilterOperations[i].LogicalType == "1")
                {
                    query = string.IsNullOrEmpty(query) ? this.OperationProvider.ProcessOperation(this.Configuration.FilterOperations[i]) : this.OperationProvider.GetOrOperation(this.OperationProvider.ProcessOperation(this.Configuration.FilterOperations[i])).Replace("{0}", query);
                }
                else
                {
                    throw new Exception(ChartsLocalizationHelper.Settings.GetLocalizedCommonString("Exception_InvalidFilterOption"));
                }
            }

            // The second rename maps the operation column names with the normalized dictionary
            // once the CAML text is built.
            columns = ListDataHelper.GetTransformDictionary(true, this.Columns);
            this.RenameFilterOperations(columns);
            // An empty condition is returned as an empty string rather than an empty Where.
            if (!string.IsNullOrEmpty(query))
            {
                return CAML.Where(query);
            }

            return query;
        }

        /// <summary>
        /// Builds the filter query.
        /// </summary>
        /// <param name="view">The view.</param>
        /// <param name="DynamicFilterOnChartField">if set to <c>true</c> [dynamic filter on chart field].</param>
        /// <returns>The filter query</returns>
        protected string BuildFilterQuery(SPView view, bool DynamicFilterOnChartField)
        {
            // Merges the configured filter operations into the view's own Where, after the view's
            // current-user conditions have been rewritten, and keeps the view's OrderBy.
            string tmp = string.Empty;           
            string query = view.Query;
            // ApplyMeFilter replaces the raw view query, so the Where read below already holds
            // user lookups in place of current-user markers.
            query = this.ApplyMeFilter(view);
            IDictionary<string, string> columns = ListDataHelper.GetTransformDictionary(false, this.Columns);
            this.RenameFilterOperations(columns);
            
            XmlDocument viewQuery = new XmlDocument();
            // The rewritten query is parsed again inside a wrapper element so that its Where and
            // OrderBy can be read separately.
            viewQuery.LoadXml("<Query>" + query + "</Query>");
            XmlElement filter = (XmlElement)viewQuery.SelectSingleNode("//Where");
            XmlElement order = (XmlElement)viewQuery.SelectSingleNode("//OrderBy");
            // The first operation is used alone when the view has no Where. Otherwise it is
            // combined with the view's Where inner XML through the combine template.
            Action processOperation = () =>
                {
                    if (filter == null)
                    {
                        tmp = this.OperationProvider.ProcessOperation(this.Configuration.FilterOperations[0]);
                    }
                    else
                    {
                        tmp = this.OperationProvider.GetCombineOperation(this.OperationProvider.ProcessOperation(this.Configuration.FilterOperations[0])).Replace("{0}", filter.InnerXml);
                    }
                };

            // Considering First Filter Operations should be processed in all cases.
            if (this.Configuration.FilterOperations.Count > 0)
            {
                if (DynamicFilterOnChartField)
                {
                    // Do not handle Dynamic Filter Operations
                    // Checking whether First Data is Dynamic
                    // If it's dynamic won't make and change with that query
                    // Because First Item can be Start Data of Query
                    if (string.IsNullOrEmpty(this.Configuration.FilterOperations[0].IsDynamicFilter))
                    {
                        processOperation();
                    }
                }
                else
                {
                    processOperation();
                }
            }
            else if (filter != null)
            {
                tmp = filter.InnerXml;
            }

            // The start index follows the same rule as in the other overload.
            int start = string.IsNullOrEmpty(tmp) ? 0 : 1;
            // For later operations: if nothing has been built yet, for example because operation 0
            // was a skipped dynamic filter, the operation is merged with the view's Where like the
            // first one. Otherwise LogicalType 0 combines and any other value ORs; this overload
            // throws no invalid-value exception. Example: view Where X with F1 and F2 (LogicalType
            // 1) gives the Or template of F2 around the combine template of F1 around X.
            Action<int> operations = (i) =>
                {
                    if (string.IsNullOrEmpty(tmp))
                    {
                        if (filter == null)
                        {
                            tmp = this.OperationProvider.ProcessOperation(this.Configuration.FilterOperations[i]);
                        }
                        else
                        {
                            tmp = this.OperationProvider.GetCombineOperation(this.OperationProvider.ProcessOperation(this.Configuration.FilterOperations[i])).Replace("{0}", filter.InnerXml);
                        }
                    }
                    else if (this.Configuration.FilterOperations[i].LogicalType == "0")
                    {                        
                        tmp = this.OperationProvider.GetCombineOperation(this.OperationProvider.ProcessOperation(this.Configuration.FilterOperations[i])).Replace("{0}", tmp);
                    }
                    else
                    {
                        tmp = this.OperationProvider.GetOrOperation(this.OperationProvider.ProcessOperation(this.Configuration.FilterOperations[i])).Replace("{0}", tmp);
                    }
                };

            for (int i = start; i < this.Configuration.FilterOperations.Count; i++)
            {
                if (DynamicFilterOnChartField)
                {
                    // Do not handle Dynamic Filter Operations
                    if (string.IsNullOrEmpty(this.Configuration.FilterOperations[i].IsDynamicFilter))
                    {
                        operations(i);                        
                    }
                }
                else
                {
                    operations(i);
                }
            }

            // Operation names are returned to the normalized mapping, as in the other overload.
            columns = ListDataHelper.GetTransformDictionary(true, this.Columns);
            this.RenameFilterOperations(columns);
            // The result is the merged Where plus the view's OrderBy when there is one.
            if (!string.IsNullOrEmpty(tmp))
            {
                if (order != null)
                {
                    return CAML.Where(tmp) + CAML.OrderBy(order.InnerXml);
                }
                else
                {
                    return CAML.Where(tmp);
                }
            }

            // When nothing was built, the view query after the current-user rewrite is returned
            // unchanged, whether or not it holds an OrderBy.
            return query;
        }

        /// <summary>
        /// Applies the Me Filter.
        /// </summary>
        /// <param name="view">The sp view.</param>
        /// <returns>The filter query</returns>
        private string ApplyMeFilter(SPView view)
        {
            // Rewrites current-user comparisons in the view's Where. When the view has a non-empty
            // Where, the result holds only the rewritten Where and any OrderBy, and other
            // top-level elements are dropped. Otherwise the view query text comes back as it is.
            string query = view.Query;
            XmlDocument viewQuery = new XmlDocument();
            viewQuery.LoadXml("<Query>" + query + "</Query>");
            XmlElement filter = (XmlElement)viewQuery.SelectSingleNode("//Where");
            XmlElement order = (XmlElement)viewQuery.SelectSingleNode("//OrderBy");
            // A Where with no children leaves the query untouched.
            if (filter != null && filter.ChildNodes.Count > 0)
            {
                query = this.ApplyMeFilterForAllNodes(filter, viewQuery);
                query = order == null ? query : query + CAML.OrderBy(order.InnerXml);
            }

            return query;
        }

        /// <summary>
        /// Applies the Me Filter for all nodes.
        /// </summary>
        /// <param name="filter">The filter.</param>
        /// <param name="viewQuery">The viewQuery.</param>
        /// <returns>The filter query</returns>
        private string ApplyMeFilterForAllNodes(XmlElement filter, XmlDocument viewQuery)
        {
            // When the first child is not an element, for example text, the Where content is
            // returned untouched.
            if (filter.ChildNodes.Count > 0 && filter.ChildNodes[0].NodeType != XmlNodeType.Element)
            {
                return "<Where>" + filter.InnerXml + "</Where>";
            }

            // Walks the element tree depth-first and edits the shared XmlDocument in place. The
            // recursive call's return value is not used, because only the edits matter, and the
            // final string is taken from filter.InnerXml.
            foreach (XmlElement w in filter)
            {               
                if (w.ChildNodes.Count > 0)
                {
                    this.ApplyMeFilterForAllNodes(w, viewQuery);
                }

                // Eq | Neq | Gt | Geq | Lt | Leq | Contains | Last | Current | Range
                bool isOperation = false;
                // Only comparison-style elements are candidates. Logical elements such as And and
                // Or are only descended into.
                switch (w.Name)
                {
                    case "Eq":
                        isOperation = true;
                        break;
                    case "Neq":
                        isOperation = true;
                        break;
                    case "Gt":
                        isOperation = true;
                        break;
                    case "Geq":
                        isOperation = true;
                        break;
                    case "Lt":
                        isOperation = true;
                        break;
                    case "Leq":
                        isOperation = true;
                        break;
                    case "Contains":
                        isOperation = true;
                        break;
                    case "Last":
                        isOperation = true;
                        break;
                    case "Current":
                        isOperation = true;
                        break;
                    case "Range":
                        isOperation = true;
                        break;
                }

                // A comparison whose second child is an Integer Value holding an Integer UserID
                // element, the CAML form for the current user, becomes a lookup comparison.
                // Example: <Eq><FieldRef Name='AssignedTo'/><Value Type='Integer'><UserID
                // Type='Integer'/></Value></Eq> becomes <Eq><FieldRef Name='AssignedTo'
                // LookupId='True'/><Value Type='User'>12</Value></Eq> for user ID 12.
                if (isOperation && w.ChildNodes[1].Name.Equals("Value") && w.ChildNodes[1].Attributes["Type"].Value.Equals("Integer")
                    && w.ChildNodes[1].ChildNodes.Count > 0 && w.ChildNodes[1].ChildNodes[0].Name.Equals("UserID")
                    && w.ChildNodes[1].ChildNodes[0].Attributes["Type"].Value.Equals("Integer"))
                {
                    XmlAttribute lookup = viewQuery.CreateAttribute("LookupId");
                    lookup.Value = "True";
                    w.ChildNodes[0].Attributes.Append(lookup);
                    // RemoveAll also strips the Value's Type attribute, which is why a new Type
                    // attribute is appended right after.
                    w.ChildNodes[1].RemoveAll();
                    lookup = viewQuery.CreateAttribute("Type");
                    lookup.Value = "User";
                    w.ChildNodes[1].Attributes.Append(lookup);
                    // The user ID is read from the request context, so the rewritten query applies
                    // to whoever runs it.
                    w.ChildNodes[1].InnerText = SPContext.Current.Web.CurrentUser.ID.ToString();
                }
            }

            return "<Where>" + filter.InnerXml + "</Where>";
        }

        /// <summary>
        /// Applies the parameters.
        /// </summary>
        /// <param name="queryCommand">The query command.</param>
        /// <returns>
        /// Query
        /// </returns>
        protected override object ApplyParameters(object queryCommand)
        {
            // Replaces each parameter's placeholder, which is its Name, in the CAML text. The
            // replacement strings show that the placeholder stands where a whole Value element
            // belongs. Parameters are handled in Parameters order, each one on the query text left
            // by the previous one.
            var query = (string)queryCommand;
            string valueString = string.Empty;

            foreach (Parameter parameter in Parameters)
            {
                // A parameter with no Value1, no Values and a type other than currentuser empties
                // its filter. When Value1 is empty but Values are present, or the type is
                // currentuser, the parameter is skipped and its placeholder left in place.
                if (string.IsNullOrEmpty(parameter.Value1))
                {
                    // removes the filter
                    if ((parameter.Values == null || parameter.Values.Count <= 0) && !parameter.ValueType.Equals("currentuser", StringComparison.OrdinalIgnoreCase))
                    {
                        XElement queryElement = XElement.Parse("<Root>" + query + "</Root>");

                        // Unless an empty-filter behaviour is defined, the last element in
                        // document order whose text equals the placeholder becomes an Or of itself
                        // and an IsNull test, so that empty items match too. Example:
                        // <Eq><FieldRef Name='Status'/>P</Eq> becomes <Or><Eq><FieldRef
                        // Name='Status'/>P</Eq><IsNull><FieldRef Name='Status'/></IsNull></Or>.
                        if (!parameter.IsEmptyFilterDefined)
                        {
                            var nodeToRaplace = (from node in queryElement.Descendants() where node.Value.Equals(parameter.Name) select node).Last();
                            XElement valueNode = new XElement(nodeToRaplace);
                            XElement isNullNode = new XElement(nodeToRaplace);
                            isNullNode.Name = "IsNull";
                            // Removing the last node drops the placeholder text from the IsNull
                            // copy, leaving only its FieldRef.
                            isNullNode.LastNode.Remove();
                            nodeToRaplace.ReplaceNodes(valueNode, isNullNode);
                            nodeToRaplace.Name = "Or";
                        }

                        // The placeholder is then replaced by an empty Value element.
                        valueString = CAML.Value(string.Empty);
                        query = queryElement.InnerXml().Replace(parameter.Name, valueString);
                    }

                    continue;
                }

                // [me], in any case, turns the comparison into a user lookup. LookupId=True is
                // added to the first FieldRef under the last element whose text equals the
                // placeholder, and the placeholder becomes a User Value holding the caller's ID.
                if ("[me]" == parameter.Value1.ToLower())
                {
                    XElement queryElement = XElement.Parse("<Root>" + query + "</Root>");
                    var nodeToRaplace = (from node in queryElement.Descendants() where node.Value.Equals(parameter.Name) select node).Last();
                    var temp = from node in nodeToRaplace.Descendants() where node.Name.ToString().Equals("FieldRef") select node;
                    temp.First().Add(new XAttribute("LookupId", "True"));
                    query = queryElement.InnerXml().Replace(
                        parameter.Name, "<Value Type=\"User\">" + SPContext.Current.Web.CurrentUser.ID.ToString() + "</Value>");
                }
                else
                {
                    // For date parameters, text exactly in the form yyyy-MM-ddTHH:mm:ss becomes a
                    // DateTime Value with IncludeTimeValue, after conversion by
                    // DateTimeHelper.GetClientDateTime. Other text that ParseDateTime accepts
                    // becomes a plain Value, but only when Value2 is empty. Otherwise valueString
                    // stays empty and the placeholder is removed without a Value.
                    if ("System.DateTime" == parameter.ValueType || "Date/Time" == parameter.ValueType || parameter.ValueType.Equals("Date", StringComparison.OrdinalIgnoreCase))
                    {
                        valueString = string.Empty;
                        var culture = System.Globalization.CultureInfo.InvariantCulture;
                        DateTime clientTime;
                        if (DateTime.TryParseExact(parameter.Value1, "yyyy-MM-ddTHH:mm:ss", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out clientTime))
                        {
                            string serverDatageTime = SPUtility.CreateISO8601DateTimeFromSystemDateTime(DateTimeHelper.GetClientDateTime(parameter.Value1));
                            valueString = string.Format("<Value IncludeTimeValue=\"TRUE\" Type=\"DateTime\">{0}</Value>", serverDatageTime);
                        }
                        else
                        {
                            if (string.IsNullOrEmpty(parameter.Value2) && DateTimeHelper.ParseDateTime(parameter.Value1, out clientTime))
                            {
                                valueString = CAML.Value((object)SPUtility.CreateISO8601DateTimeFromSystemDateTime(DateTimeHelper.GetClientDateTime(parameter.Value1)));
                            }
                        }
                    }
                    else if ("Microsoft.SharePoint.SPFieldMultiChoiceValue" == parameter.ValueType)
                    {
                        // Need to query as <Value Type="MultiChoice">;#Red;#Green;#Blue;#</Value> to match any one of those
                        XElement queryElement = XElement.Parse("<Root>" + query + "</Root>");
                        // Comma-separated values are trimmed, empty pieces are dropped, and two or
                        // more pieces are joined with ;# before, between and after them. Example:
                        // "A, B,," gives ;#A;#B;#. A single piece leaves the value exactly as
                        // GetValue returned it.
                        var nodeToRaplace = (from node in queryElement.Descendants() where node.Value.Equals(parameter.Name) select node).Last();
                        var temp = (from node in nodeToRaplace.Descendants() where node.Name.ToString().Equals("FieldRef") select node).First();
                        string value = this.GetValue(parameter).ToString();
                        string[] tokens = (from tag in value.Split(',') select tag.Trim()).Where(tag => !string.IsNullOrEmpty(tag)).ToArray();
                        if (tokens.Length > 1)
                        {
                            StringBuilder v = new StringBuilder();
                            v.Append(";#");
                            foreach (string tmpValue in tokens)
                            {
                                v.Append(tmpValue);
                                v.Append(";#");
                            }

                            value = v.ToString();
                        }

                        // The placeholder is replaced inside the re-serialized root content, so
                        // this branch performs its own replacement.
                        query = queryElement.InnerXml().Replace(parameter.Name, "<Value Type=\"MultiChoice\">" + value + "</Value>");
                    }
                    else
                    {
                        // Other types use the CAML helper's Value with the parameter's value. Its
                        // Boolean type name is rewritten to Bool, the same rewrite that
                        // DefineQueryOperation applies.
                        valueString = CAML.Value(this.GetValue(parameter));
                        if ("Boolean" == parameter.ValueType)
                        {
                            valueString = valueString.Replace("Boolean", "Bool");
                        }
                    }

                    // This replaces the placeholder for the date and default branches. After the
                    // multi-choice branch the placeholder is already gone, so this call changes
                    // nothing.
                    query = query.Replace(parameter.Name, valueString);
                }
            }

            return query;
        }

        /// <summary>
        /// Remove the column, which are not available in View, when the includeSelectedFields is false
        /// Otherwise calls RemoveNotSelectedColumns(data)
        /// </summary>
        /// <param name="data">The Actual one</param>
        /// <param name="includeSelectedFields">When the includeSelectedFields is true, not to filter the columns, otherwise filter the columns</param>
        protected void RemoveNotSelectedColumns(DataTable data, bool includeSelectedFields)
        {
            // true keeps the base pruning to selected columns. false removes columns through
            // DeleteColumns, using the dictionary of all normalized list columns; GetColumns reads
            // the list again for it.
            if (includeSelectedFields)
            {
                this.RemoveNotSelectedColumns(data);
                return;
            }

            this.DeleteColumns(data, this.GetColumnsAsDictionary(GetColumns()));
        }

        /// <summary>
        /// Gets all webs.
        /// </summary>
        /// <returns>Webs</returns>
        private IEnumerable<SPWeb> GetAllWebs()
        {
            // Collects the current web and all webs below it under elevation, in pre-order, each
            // web added before its subwebs.
            List<SPWeb> result = new List<SPWeb>();
            SPSecurity.RunWithElevatedPrivileges(
                delegate
                {
                using (SPSite site = new SPSite(SPContext.Current.Site.ID))
                {
                    using (SPWeb web = site.OpenWeb(SPContext.Current.Web.ID))
                    {
                        this.GetAllSubsites(result, web);
                    }
                }
            });
            return result;
        }

        /// <summary>
        /// Gets all webs.
        /// </summary>
        /// <param name="webs">The webs.</param>
        /// <param name="currentWeb">The current web.</param>
        private void GetAllSubsites(ICollection<SPWeb> webs, SPWeb currentWeb)
        {
            // The web is added before recursing, so parents precede their children in the
            // collection, and the recursion depth equals the subsite nesting depth.
            webs.Add(currentWeb);

            foreach (SPWeb web in currentWeb.Webs)
            {
                this.GetAllSubsites(webs, web);
            }
        }

        /// <summary>
        /// Gets the columns.
        /// </summary>
        /// <returns>The ordered by list of columns</returns>
        public IList<DataColumnDefinition> GetListColumns()
        {
            // Non-normalized read, so Title keeps its internal name. It also replaces the _Columns
            // cache behind Columns.
            return this.GetColumns(false);
        }

        #region Data Column Retrival Methods

        /// <summary>
        /// Gets the columns
        /// </summary>
        /// <param name="normalize">If true, normalize Internal Name to displayed one</param>
        /// <returns>Datacolumns</returns>
        private IList<DataColumnDefinition> GetColumns(bool normalize)
        {
            // Turns the list's fields into column definitions with a .NET type name, optionally
            // restricted to the selected view's fields. Any failure is logged and turned into the
            // list data source argument exception.
            SPObjects spObjects = null;
            SPWeb oWeb = null;
            try
            {
                List<DataColumnDefinition> columns = new List<DataColumnDefinition>();
                // An unset Entity, or a list missing from the web, gives an empty list, which is
                // still cached below.
                if (!string.IsNullOrEmpty(this.Configuration.Entity))
                {
                    Guid listId = new Guid(this.Configuration.Entity);
                    spObjects = new SPObjects(this.Configuration);
                    oWeb = spObjects.SPWeb;
                    if (oWeb.Lists.Contains(listId))
                    {
                        SPList list = oWeb.Lists[listId];
                        int iCount = list.Fields.Count;
                        SPFieldCollection SPFields = list.Fields;

                        // isAvailable decides the restriction. It stays true only when a view is
                        // selected and every configured view field is present in that view, either
                        // under its given name, under its list field's internal name, or, for the
                        // Title field, through LinkTitle. With no view, or with a configured field
                        // missing from the view, every eligible list field is returned.
                        bool isAvailable = true;
                        SPViewFieldCollection viewFields = null;

                        // This is added to remove the Columns other than match the selected views
                        if (!string.IsNullOrEmpty(this.Configuration.View))
                        {
                            SPView currentView = list.Views[new Guid(this.Configuration.View)];
                            viewFields = currentView.ViewFields;
                            if (this.Configuration.ViewFields.Any(field => !viewFields.Exists(field) && !(ListDataHelper.FieldExistsInList(SPFields, field) ? viewFields.Exists(SPFields[field].InternalName) : false) && (!(ListDataHelper.FieldExistsInList(SPFields, field) ? SPFields[field].InternalName == "Title" : false) || !viewFields.Exists("LinkTitle"))))
                            {
                                isAvailable = false;
                            }
                        }
                        else
                        {
                            isAvailable = false;
                        }

                        for (int i = 0; i <= iCount - 1; i++)
                        {
                            SPField field = SPFields[i];
                            // Operator precedence makes this (not hidden and not an attachment
                            // field) or a user field, so user fields are taken even when hidden.
                            if (!field.Hidden && field.Type != SPFieldType.Attachments || field.Type == SPFieldType.User)
                            {
                                // In restricted mode a field passes when the view lists its
                                // internal name or its title, or when the view shows LinkTitle or
                                // LinkTitleNoMenu and the field is Title or LinkTitle.
                                if ((isAvailable && (viewFields.Exists(field.InternalName) || viewFields.Exists(field.Title) || ((viewFields.Exists("LinkTitle") || viewFields.Exists("LinkTitleNoMenu")) && (field.InternalName == "Title" || field.InternalName == "LinkTitle"))))
                                    || !isAvailable)
                                {
                                    // & binds tighter than && and ?: binds loosest, so the display
                                    // title is used only when normalize is set, the field is Title
                                    // or LinkTitle, and its title differs from its internal name.
                                    // Example: the Title field shown as Project is named Project
                                    // when normalizing and Title otherwise.
                                    string internalName = field.InternalName != field.Title && (field.InternalName == "Title" || field.InternalName == "LinkTitle") & normalize ? field.Title : field.InternalName;
                                    // Fields with a value type are described by that type's name.
                                    // Fields without one are kept only when they are calculated
                                    // with a numeric, text, boolean or date output, or when they
                                    // are one of the four named computed fields; all others are
                                    // dropped.
                                    if (field.FieldValueType != null)
                                    {
                                        // fix for a bug, DataColumnDefinition type _ModerationStatus is not supported
                                        if (internalName.Equals("_ModerationStatus"))
                                        {
                                            columns.Add(new DataColumnDefinition(internalName, "System.String", field.Title));
                                        }
                                        else
                                        {
                                            columns.Add(new DataColumnDefinition(internalName, field.FieldValueType.ToString(), field.Title));
                                        }
                                    }
                                    else
                                    {
                                        // Currency and Number outputs both become System.Double.
                                        // Any other output type adds no column.
                                        if (field.Type == SPFieldType.Calculated)
                                        {
                                            switch (((SPFieldCalculated)field).OutputType)
                                            {
                                                case SPFieldType.Currency:
                                                case SPFieldType.Number:
                                                    columns.Add(new DataColumnDefinition(internalName, "System.Double", field.Title));
                                                    break;
                                                case SPFieldType.Text:
                                                    columns.Add(new DataColumnDefinition(internalName, "System.String", field.Title));
                                                    break;
                                                case SPFieldType.Boolean:
                                                    columns.Add(new DataColumnDefinition(internalName, "System.Boolean", field.Title));
                                                    break;
                                                case SPFieldType.DateTime:
                                                    // If building a DateTime definition throws, the
                                                    // field falls back to System.String.
                                                    try
                                                    {
                                                        columns.Add(new DataColumnDefinition(internalName, "System.DateTime", field.Title));
                                                    }
                                                    catch
                                                    {
                                                        columns.Add(new DataColumnDefinition(internalName, "System.String", field.Title));
                                                    }

                                                    break;
                                                default:
                                                    break;
                                            }
                                        }
                                        else
                                        {
                                            if (field.Type == SPFieldType.Computed)
                                            {
                                                // Only these four computed fields are described,
                                                // each as text; other computed fields are skipped.
                                                if (internalName == "FileLeafRef" || internalName == "LinkFilenameNoMenu" || internalName == "LinkFilename" || internalName == "ContentType")
                                                {
                                                    columns.Add(new DataColumnDefinition(internalName, "System.String", field.Title));
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }

                // The finished list goes to _GetNormalizedColumns or to _Columns, depending on
                // normalize, so a GetColumns(false) call also refreshes what the Columns property
                // returns.
                if (normalize)
                {
                    this._GetNormalizedColumns = columns;
                }
                else
                {
                    this._Columns = columns;
                }

                return columns;
            }
            catch (Exception ex)
            {
                // Logged under GetColumns(), then replaced by the exception that
                // GetArgumentException throws; the original error is kept only in the log.
                Logs.LogManager.LogException(ex, "List Data Error", Configuration.WebPartId, "GetColumns()");
                throw GetArgumentException();
            }
            finally
            {
                if (oWeb != null)
                {
                    oWeb.Dispose();
                }

                if (spObjects != null)
                {
                    spObjects.Dispose();
                }
            }
        }

        /// <summary>
        /// Renames the filter operations.
        /// </summary>
        /// <param name="changes">The changes.</param>
        private void RenameFilterOperations(IDictionary<string, string> changes)
        {
            // A null mapping leaves the operations as they are.
            if (changes == null)
            {
                return;
            }

            // Each operation whose ColumnName is a key is renamed to the mapped value. The
            // Operation objects belong to Configuration, so the rename lasts beyond this call.
            foreach (Operation filterOperation in this.Configuration.FilterOperations.Where(filterOperation => changes.ContainsKey(filterOperation.ColumnName)))
            {
                filterOperation.ColumnName = changes[filterOperation.ColumnName];
            }
        }

        /// <summary>
        /// Builds the query with folder.
        /// </summary>
        /// <param name="oWeb">The o web.</param>
        /// <param name="folderUrl">The folder URL.</param>
        /// <param name="getDataRecursive">The get data recursive.</param>
        /// <param name="query">The query.</param>
        private void BuildQueryWithFolder(SPWeb oWeb, string folderUrl, string getDataRecursive, ref SPQuery query)
        {
            // An empty folder URL leaves the query untouched.
            if (!string.IsNullOrEmpty(folderUrl))
            {
                // The query is limited to that folder. getDataRecursive equal to true, in any
                // case, then sets ViewAttributes to Scope='Recursive' and replaces any scope taken
                // from a view; other values keep the current ViewAttributes.
                SPFolder folder = oWeb.GetFolder(folderUrl);
                query.Folder = folder;
                if (!string.IsNullOrEmpty(getDataRecursive))
                {
                    if (getDataRecursive.Equals("true", StringComparison.OrdinalIgnoreCase))
                    {
                        query.ViewAttributes = "Scope='Recursive'";
                    }
                }
            }
        }

        private string GetViewScope(SPView view)
        {
            // Reads the Scope attribute on the root of the view's PropertiesXml, matched with case
            // ignored, and formats it as a ViewAttributes string. Example: Scope="Recursive" gives
            // Scope='Recursive'. Without the attribute the result is empty, and callers then leave
            // ViewAttributes alone.
            XElement queryXelement = XElement.Parse(view.PropertiesXml);
            if (queryXelement.Attributes().Any(attr => attr.Name.ToString().Trim().Equals("scope", StringComparison.OrdinalIgnoreCase)))
            {
                return "Scope='" + queryXelement.Attributes().First(x => x.Name.ToString().Trim().Equals("scope", StringComparison.OrdinalIgnoreCase)).Value.Trim() + "'";
            }

            return string.Empty;
        }

        /// <summary>
        /// Builds the DataTable.
        /// </summary>
        /// <param name="tmpResult">The data collection.</param>
        /// <param name="viewFields">The view fields.</param>
        /// <returns>Data Table</returns>
        private DataTable BuildDataTable(SPListItemCollection tmpResult, string viewFields)
        {
            // Builds a DataTable from an item collection for the external-list path. The candidate
            // columns come from the normalized list columns, narrowed to the FieldRef names in
            // viewFields when there are any.
            DataTable data = new DataTable();
            SPFieldCollection fields = tmpResult.Fields;
            IDictionary<string, string> columns;
            if (string.IsNullOrEmpty(viewFields))
            {
                columns = this.GetColumnsAsDictionary(this.GetColumns(true));
            }
            else
            {
                // FieldRef Name attributes are collected from the view-fields fragment parsed
                // under a temporary root. Example: <FieldRef Name='Title'/><FieldRef
                // Name='Amount'/> gives Title and Amount.
                var viewFieldsColumns = (from x in XElement.Parse("<Root>" + viewFields + "</Root>").Descendants("FieldRef").Attributes("Name")
                                        select x.Value).ToList();                
                columns = this.GetColumnsAsDictionary(this.GetColumns(true)).Where(x => viewFieldsColumns.Contains(x.Key)).ToDictionary(x => x.Key, x => x.Value);
            }

            // Columns are created only for collection fields whose internal name is a key. Each is
            // typed by the field's value type and captioned with its title, so the table keeps
            // internal names, which the caller renames afterwards.
            foreach (SPField field in fields)
            {
                if (columns.Keys.Contains(field.InternalName))
                {
                    DataColumn dcColumn = new DataColumn();
                    dcColumn.Caption = field.Title;
                    dcColumn.ColumnName = field.InternalName;
                    dcColumn.DataType = field.FieldValueType;
                    data.Columns.Add(dcColumn);
                }
            }

            // Each item is added through ListDataHelper.FormatDataTable, and the table it returns
            // is used for the next item.
            foreach (SPListItem item in tmpResult)
            {
                data = ListDataHelper.FormatDataTable(data, item, columns);
            }

            return data;
        }

        /// <summary>
        /// Modifies the list query for cosumers by attaching Where clause.
        /// </summary>
        /// <param name="query">The query.</param>
        /// <param name="listFields">The list fields.</param>
        /// <param name="consumedWebPartConnection">The consumed web part connection.</param>
        /// <returns>The query with Where clause</returns>
        private string ModifyListQueryForCosumers(string query, SPFieldCollection listFields, IList<Helpers.ConnectionInformation> consumedWebPartConnection)
        {
            // Merges the connection filter into an existing query. With no query, the connection
            // filter becomes the whole Where. With an existing Where, the two are joined through
            // the combine template and an existing OrderBy is appended after the new Where. When
            // the connections give no filter, the query is returned unchanged.
            string filter = query;
            if (consumedWebPartConnection != null && consumedWebPartConnection.Count > 0)
            {
                string queryForConsumer = this.BuildQueryForConsumer(listFields, consumedWebPartConnection);

                if (string.IsNullOrEmpty(query))
                {
                    if (!string.IsNullOrEmpty(queryForConsumer))
                    {
                        filter = CAML.Where(queryForConsumer);
                    }
                }
                else
                {
                    // Descendants with names matched case-insensitively find Where and OrderBy
                    // wherever they sit. The rebuilt string holds only these two parts.
                    XElement queryElement = XElement.Parse("<Root>" + query + "</Root>");
                    XElement filterElement = queryElement.Descendants().FirstOrDefault(x => x.Name.ToString().Equals("Where", StringComparison.OrdinalIgnoreCase));
                    XElement orderElement = queryElement.Descendants().FirstOrDefault(x => x.Name.ToString().Equals("OrderBy", StringComparison.OrdinalIgnoreCase));

                    if (filterElement != null)
                    {
                        filter = string.IsNullOrEmpty(queryForConsumer) ? query : orderElement == null ? CAML.Where(this.OperationProvider.GetCombineOperation(queryForConsumer).Replace("{0}", filterElement.InnerXml())) : CAML.Where(this.OperationProvider.GetCombineOperation(queryForConsumer).Replace("{0}", filterElement.InnerXml())) + orderElement.ToString(System.Xml.Linq.SaveOptions.DisableFormatting);
                    }
                    else
                    {
                        // Without an existing Where, the connection filter alone becomes the Where
                        // and any OrderBy is kept.
                        filter = string.IsNullOrEmpty(queryForConsumer) ? query : orderElement == null ? CAML.Where(queryForConsumer) : CAML.Where(queryForConsumer) + orderElement.ToString(System.Xml.Linq.SaveOptions.DisableFormatting);
                    }
                }
            }

            return filter;
        }

        /// <summary>
        /// Builds the query for consumer.
        /// </summary>
        /// <param name="listFields">The list fields.</param>
        /// <param name="consumedWebPartConnection">The consumed web part connection.</param>
        /// <returns>Query based on selected consumer</returns>
        private string BuildQueryForConsumer(SPFieldCollection listFields, IList<Helpers.ConnectionInformation> consumedWebPartConnection)
        {
            // The list is cast to List<ConnectionInformation> to call RemoveAll, so callers must
            // pass that concrete type. Connections whose consumer field is not a list field are
            // removed from it.
            if (consumedWebPartConnection != null && consumedWebPartConnection.Count > 0)
            {
                ((List<Helpers.ConnectionInformation>)consumedWebPartConnection).RemoveAll(x => !listFields.Contains(x.ConsumerField));
                // The first remaining connection starts the query and is then removed. Each other
                // connection is combined around the query so far. Example: connections A and B
                // give the combine template of B filled with A.
                Helpers.ConnectionInformation connection = consumedWebPartConnection.FirstOrDefault();
                if (connection != null)
                {
                    string query = string.Empty;
                    // A multi-valued connection first ORs its own values together through
                    // DefineMultiValuedQueryOperation.
                    if (connection.ConsumerConnectionType == Helpers.ConnectionInformation.ConnectionType.MultiValued)
                    {
                        query = this.DefineMultiValuedQueryOperation(connection.ConsumerField, listFields, connection.ConsumedMultiValue);
                    }
                    else
                    {                        
                        query = this.DefineQueryOperation(connection.ConsumerField, listFields, connection.Value.ToString());
                    }

                    // The removal changes the caller's list too, so after this call it holds only
                    // the connections other than the first.
                    consumedWebPartConnection.Remove(connection);
                    foreach (Helpers.ConnectionInformation info in consumedWebPartConnection)
                    {
                        if (info.ConsumerConnectionType == Helpers.ConnectionInformation.ConnectionType.MultiValued)
                        {
                            query = this.OperationProvider.GetCombineOperation(this.DefineMultiValuedQueryOperation(info.ConsumerField, listFields, info.ConsumedMultiValue)).Replace("{0}", query);
                        }
                        else
                        {
                            query = this.OperationProvider.GetCombineOperation(this.DefineQueryOperation(info.ConsumerField, listFields, info.Value.ToString())).Replace("{0}", query);
                        }
                    }

                    return query;
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Modifies the list query for sorting.
        /// </summary>
        /// <param name="query">The query.</param>
        /// <param name="fields">The fields.</param>
        /// <param name="config">The configuration.</param>
        /// <returns>The query with Sort column and direction</returns>
        private string ModifyListQueryForSorting(string query, SPFieldCollection fields, ChartConfiguration config)
        {
            // Sorting is added only when the chart's sort column and a direction other than (None)
            // are both set. Asc, in any case, means ascending; anything else means descending.
            if (!string.IsNullOrEmpty(config.Categories.SortColumn) && !string.IsNullOrEmpty(config.Categories.Sort) && !config.Categories.Sort.Equals("(None)", StringComparison.OrdinalIgnoreCase)) 
            {
                XElement queryElement = XElement.Parse("<Root>" + query + "</Root>");
                XElement orderByElement;
                XElement fieldRefElement = new XElement("FieldRef");
                fieldRefElement.SetAttributeValue("Name", config.Categories.SortColumn);
                fieldRefElement.SetAttributeValue("Ascending", config.Categories.Sort.Equals("Asc", StringComparison.OrdinalIgnoreCase) ? "TRUE" : "FALSE");

                // An existing top-level OrderBy receives the chart's sort as its first FieldRef,
                // so it takes precedence over the view's own order; otherwise a new OrderBy is
                // appended. Example: an OrderBy on Created with chart sort Amount Desc becomes
                // Amount with Ascending FALSE, then Created.
                if (queryElement.Elements("OrderBy").Count() == 0)
                {
                    orderByElement = new XElement("OrderBy");
                    orderByElement.Add(fieldRefElement);
                    queryElement.Add(orderByElement);
                }
                else
                {
                    orderByElement = queryElement.Element("OrderBy");
                    orderByElement.AddFirst(fieldRefElement);    
                }
          
                return queryElement.InnerXml();
            }

            return query;
        }

        /// <summary>
        /// Defines the multi value query operation.
        /// </summary>
        /// <param name="key">The key.</param>
        /// <param name="listFields">The list fields.</param>
        /// <param name="consumedMultiValue">The consumed multi value.</param>
        /// <returns>Query</returns>
        private string DefineMultiValuedQueryOperation(string key, SPFieldCollection listFields, ReadOnlyCollection<string> consumedMultiValue)
        {
            // An empty collection gives an empty string. Otherwise the first value's comparison is
            // wrapped by each later one through the Or template. Example: values X, Y and Z give
            // the Or template of Z around the Or template of Y around X.
            string query = string.Empty;
            string startContext = consumedMultiValue.FirstOrDefault();
            if (startContext != null)
            {
                query = this.DefineQueryOperation(key, listFields, startContext);
                for (int i = 1; i < consumedMultiValue.Count; i++)
                {
                    query = this.OperationProvider.GetOrOperation(this.DefineQueryOperation(key, listFields, consumedMultiValue[i])).Replace("{0}", query);
                }
            }

            return query;
        }

        /// <summary>
        /// Defines the query operation.
        /// </summary>
        /// <param name="key">The key.</param>
        /// <param name="listFields">The list fields.</param>
        /// <param name="value">The value.</param>
        /// <returns>The query operation</returns>
        private string DefineQueryOperation(string key, SPFieldCollection listFields, string value)
        {
            // Produces one CAML comparison for a field and a connection value, choosing the
            // value's form by field type. For most types an empty value becomes IsNull or
            // equal-to-null, so blank items match.
            string query = string.Empty;
            // key is looked up in the list's fields; BuildQueryForConsumer has already dropped
            // connections whose field is not in the collection.
            switch (listFields[key].Type)
            {
                case SPFieldType.Boolean:
                    // Yes or true and no or false, in any case, map to boolean comparisons. Any
                    // other text leaves the query empty.
                    if (value.Equals("yes", StringComparison.OrdinalIgnoreCase) || value.Equals("true", StringComparison.OrdinalIgnoreCase))
                    {
                        query = CAML.Eq(CAML.FieldRef(listFields[key].InternalName), CAML.Value(true));
                    }
                    else if (value.Equals("no", StringComparison.OrdinalIgnoreCase) || value.Equals("false", StringComparison.OrdinalIgnoreCase))
                    {
                        query = CAML.Eq(CAML.FieldRef(listFields[key].InternalName), CAML.Value(false));
                    }

                    // Arrangement for bug to this CAML.Value() function sending Boolean as Type attribute of Value element which is not acceptable by SPQuery for Boolean it can be either Bool or Integer
                    query = query.Replace("Boolean", "Bool");
                    break;
                case SPFieldType.MultiChoice:                                     
                    var rValue = value;                    
                        // A value starting with ; has every ; turned into ;#, the multi-choice
                        // delimiter. Example: ;Red;Blue becomes ;#Red;#Blue.
                        if (rValue.StartsWith(";"))
                        {
                            rValue = rValue.Replace(";", ";#");
                        }

                        if (string.IsNullOrEmpty(rValue))
                        {
                            query = CAML.Or(CAML.IsNull(CAML.FieldRef(listFields[key].InternalName)), CAML.Eq(CAML.FieldRef(listFields[key].InternalName), CAML.Value((string)null)));

                        }
                        else
                        {                            
                            // The Eq is built as an XElement, so the value text is XML-escaped
                            // when it is serialized.
                            XElement queryElement = new XElement("Eq");
                            XElement fieldElement = new XElement("FieldRef");
                            fieldElement.SetAttributeValue("Name", listFields[key].InternalName);
                            XElement valueElement = new XElement("Value");
                            valueElement.SetAttributeValue("Type", "MultiChoice");
                            valueElement.Value = rValue;
                            queryElement.Add(fieldElement);
                            queryElement.Add(valueElement);                            
                            query = queryElement.ToString(System.Xml.Linq.SaveOptions.DisableFormatting);
                        }                    

                    break;
                case SPFieldType.Calculated:
                    var cValue = value;
                    // Calculated fields are compared with their output type name as the Value
                    // Type.
                    if (string.IsNullOrEmpty(cValue))
                    {
                        query = CAML.Or(CAML.IsNull(CAML.FieldRef(listFields[key].InternalName)), CAML.Eq(CAML.FieldRef(listFields[key].InternalName), CAML.Value((string)null)));
                    }
                    else
                    {
                        SPFieldCalculated calcField = (SPFieldCalculated)listFields[key];
                        XElement queryElement = new XElement("Eq");
                        XElement fieldElement = new XElement("FieldRef");
                        fieldElement.SetAttributeValue("Name", listFields[key].InternalName);
                        XElement valueElement = new XElement("Value");                        
                        valueElement.SetAttributeValue("Type", calcField.OutputType);
                        // Numeric and currency outputs are parsed and reformatted with the current
                        // culture, so 12.50 becomes 12.5 in an English culture. Text that does not
                        // parse throws FormatException.
                        if (calcField.OutputType == SPFieldType.Number || calcField.OutputType == SPFieldType.Currency)
                        {
                            cValue = double.Parse(cValue).ToString();
                        }
                        
                        valueElement.Value = cValue;
                        queryElement.Add(fieldElement);
                        queryElement.Add(valueElement);
                        query = queryElement.ToString(System.Xml.Linq.SaveOptions.DisableFormatting);
                    }

                    break;
                case SPFieldType.User:
                    int intValue;
                    SPUser user = null;
                    // User values are resolved as an ID when numeric, else as a login name, else
                    // by a case-insensitive display-name scan of the context web's users. Lookup
                    // exceptions are swallowed, and only the final null test decides.
                    if (int.TryParse(value, out intValue))
                    {
                        try
                        {
                            user = SPContext.Current.Web.AllUsers.GetByID(intValue);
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
                            foreach (SPUser tUser in SPContext.Current.Web.AllUsers)
                            {
                                if (tUser.Name.Equals(value.Trim(), StringComparison.OrdinalIgnoreCase))
                                {
                                    user = tUser;
                                    break;
                                }
                            }
                        }
                    }

                    if (user != null)
                    {
                        XElement queryElement = new XElement("Eq");
                        XElement fieldElement = new XElement("FieldRef");
                        fieldElement.SetAttributeValue("Name", listFields[key].InternalName);
                        // The comparison uses the user's lookup ID rather than the display text.
                        fieldElement.SetAttributeValue("LookupId", "True");
                        XElement valueElement = new XElement("Value");
                        valueElement.SetAttributeValue("Type", "User");
                        valueElement.Value = user.ID.ToString();
                        queryElement.Add(fieldElement);
                        queryElement.Add(valueElement);                        
                        query = queryElement.ToString(System.Xml.Linq.SaveOptions.DisableFormatting);
                    }
                    else
                    {
                        // An unresolved user aborts building the whole connection filter.
                        throw new SPException("User not found");
                    }

                    break;
                case SPFieldType.DateTime:
                    DateTime formattedValue;
                    string sValue = value;
                    // Parseable dates become an ISO 8601 Value. Other non-empty text is wrapped as
                    // a plain Value, and empty text gives the IsNull-or-null test.
                    if (!string.IsNullOrEmpty(sValue) &&
                        DateTime.TryParse(sValue, out formattedValue))
                    {
                        sValue = CAML.Value(SPUtility.CreateISO8601DateTimeFromSystemDateTime(formattedValue));
                    }
                    else if (!string.IsNullOrEmpty(sValue))
                    {
                        sValue = CAML.Value(sValue);
                    }

                    if (string.IsNullOrEmpty(sValue))
                    {
                        query = CAML.Or(CAML.IsNull(CAML.FieldRef(listFields[key].InternalName)), CAML.Eq(CAML.FieldRef(listFields[key].InternalName), CAML.Value((string)null)));
                    }
                    else
                    {
                        query = CAML.Eq(CAML.FieldRef(listFields[key].InternalName), sValue);
                    }

                    break;
                default:
                    // Every other field type compares as a plain Value, with empty text handled as
                    // for the other types.
                    if (string.IsNullOrEmpty(value))
                    {
                        query = CAML.Or(CAML.IsNull(CAML.FieldRef(listFields[key].InternalName)), CAML.Eq(CAML.FieldRef(listFields[key].InternalName), CAML.Value((string)null)));
                    }
                    else
                    {
                        query = CAML.Eq(CAML.FieldRef(listFields[key].InternalName), CAML.Value(value));
                    }

                    break;
            }

            return query;
        }

        /// <summary>
        /// Does the user have permissions.
        /// </summary>
        /// <param name="web">The web.</param>
        /// <param name="listname">The listname.</param>
        /// <returns>Whether user has permission or not</returns>
        public static bool DoesUserHavePermissions(SPWeb web, string listname)
        {
            // Probes list access by title. CatchAccessDeniedException is switched off so that an
            // access-denied error surfaces as an exception instead of going through the platform's
            // access-denied handling.
            bool catchdenied = SPSecurity.CatchAccessDeniedException;
            SPSecurity.CatchAccessDeniedException = false;

            try
            {
                SPList testhere = web.Lists[listname];
                return true;
            }
            catch (Exception)
            {
                // Any exception gives false, including a missing list title as well as denied
                // access.
                return false;
            }
            finally
            {
                // The previous setting is restored on every path, so the probe does not change how
                // later code handles access denial.
                SPSecurity.CatchAccessDeniedException = catchdenied;
            }
        }
        #endregion
    }
}
#endregion
