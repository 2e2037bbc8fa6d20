/*
 * Serves the AJAX requests of a dashboard filters web part. OnInit reads the "Method" request
 * parameter and dispatches to one handler, which returns a string that CreateResponse writes as
 * the whole response body. Filter configuration is loaded and saved through
 * DashboardFiltersConfigurationStorage, keyed by web part id. Value lookups do more work: they
 * resolve a filter's connections to grid and chart web parts on the page, turn each into a
 * DataSourceConfiguration, and pass them with cookie-supplied filters to DashboardFiltersBuilder.
 * Saving also rewrites the contextual filters stored on the page's grid and chart web parts. Any
 * exception is logged and answered with a JSON object carrying success false and a message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.UI;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebPartPages;

using Newtonsoft.Json;
using Weltetia.DashboardFilters;
using Weltetia.Data.Sources;
using Weltetia.Data.Sources.Configuration;
using Weltetia.Data.Sources.Base;
using Weltetia.Data.Sources.Operations;
using Weltetia.DataGrid;
using Weltetia.Charts.Business;
using Weltetia.Common.Utils;
using Weltetia.Common.Log;
using Weltetia.Licensing;
using Weltetia.Common;
using FilterType = Weltetia.DashboardFilters.FilterType;

namespace Weltetia.Charts
{
    /// <summary>
    /// A page whose only work happens in OnInit. Each request names one operation and gets back a
    /// single serialized body. Handlers return strings, except SaveAndReturnConfiguration, which
    /// writes its own response.
    /// </summary>
    public class DashboardFiltersWebRequestHandler : Page
    {
        /// <summary>
        /// Holds the last non-empty WebPartId read by GetWebPartId. When a request carries none,
        /// the earlier value is kept.
        /// </summary>
        private string webPartIdProp;

        /// <summary>
        /// The dispatch runs during initialization. The try block covers both the handler's work
        /// and the writing of the response, so a failure in either ends in the JSON error reply
        /// below.
        /// </summary>
        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);

            // Read before the try so the catch block can log the exception against the same id,
            // which may be null.
            string webPartId = GetWebPartId();
            // Matched against the RequestMethods constants by the switch, which compares strings
            // exactly. A missing parameter is null and falls to the default case.
            string requestMethod = Request["Method"];

            try
            {
                switch (requestMethod)
                {
                    case RequestMethods.GetFeatureVersion:
                        // The only branch that passes true for Formatted. It is also the only one
                        // sent with a "text/xml" content type, even though the body is the JSON
                        // text built by GetFeatureVersion.
                        CreateResponse(GetFeatureVersion(true), "text/xml");
                        break;
                    case RequestMethods.GetConfiguration:
                        CreateResponse(GetConfiguration(webPartId));
                        break;
                    case RequestMethods.GetWizardConfiguration:
                        // This branch and the ones below take the page URL from
                        // DashboardFiltersWPPropertyManager.GetWebPartPageURL. That URL locates
                        // the page whose web parts are inspected or changed.
                        CreateResponse(GetWizardConfiguration(webPartId, DashboardFiltersWPPropertyManager.GetWebPartPageURL()));
                        break;
                    case RequestMethods.SaveConfiguration:
                        // No CreateResponse call is made here, because SaveAndReturnConfiguration
                        // writes the response itself after saving.
                        SaveAndReturnConfiguration(webPartId, DashboardFiltersWPPropertyManager.GetWebPartPageURL());
                        break;
                    case RequestMethods.GetWeltetiaDataPartsWebParts:
                        CreateResponse(GetWeltetiaDataPartsWebParts(DashboardFiltersWPPropertyManager.GetWebPartPageURL()));
                        break;
                    case RequestMethods.GetWeltetiaDataPartsColumns:
                        // Both values are taken from the request as they are.
                        // GetWeltetiaDataPartsColumns calls Equals on the second one, so a request
                        // without FilterOnRenderedData throws and ends in the catch block below.
                        CreateResponse(GetWeltetiaDataPartsColumns(Request["DataPartWebPartID"], Request["FilterOnRenderedData"], DashboardFiltersWPPropertyManager.GetWebPartPageURL()));
                        break;
                    case RequestMethods.GetUserProfileProperties:
                        CreateResponse(GetUserProfileProperties());
                        break;
                    case RequestMethods.GetTextDistinctValues:
                        // Text values are fetched as strings and sorted (sortFields is true). The
                        // cookie read by GetFiltersAppliedOnSource supplies the filters already
                        // set on the connected web parts.
                        CreateResponse(GetDistinctValues<string>(webPartId, DashboardFiltersWPPropertyManager.GetWebPartPageURL(), GetFilterID(), true, GetFiltersAppliedOnSource(webPartId)));
                        break;
                    case RequestMethods.GetHierarchicalDateValues:
                        // Date values for a drop-down, grouped into a hierarchy by the date
                        // components configured on the filter.
                        CreateResponse(CreateHierarchicalDateStructure(webPartId, DashboardFiltersWPPropertyManager.GetWebPartPageURL(), GetFilterID(), GetFiltersAppliedOnSource(webPartId)));
                        break;
                    case RequestMethods.GetSuggestions:
                        // A non-empty SearchValue narrows the result to values beginning with that
                        // text. An empty or missing value returns every distinct value.
                        CreateResponse(GetSuggestions(webPartId, DashboardFiltersWPPropertyManager.GetWebPartPageURL(), GetFilterID(), Request["SearchValue"], GetFiltersAppliedOnSource(webPartId)));
                        break;
                    case RequestMethods.GetMinMaxValues:
                        CreateResponse(GetMinMaxValues(webPartId, DashboardFiltersWPPropertyManager.GetWebPartPageURL(), GetFilterID(), GetFiltersAppliedOnSource(webPartId)));
                        break;
                    // For an unknown or missing Method nothing is written here, and the page
                    // continues its normal lifecycle.
                    default:
                        break;
                }
            }
            catch (Exception ex)
            {
                // The full exception is logged before the reply is built, so the log keeps details
                // that the client may not see.
                ULSLogger.LogException(webPartId, ex, EventType.DashboardFiltersWebRequestHandlerException);

                // This default text is sent for every exception type not named below, such as null
                // references or SharePoint errors.
                string errorMessage = "An unexpected error occurred while processing the request.";

                // Only these two exception types, or types derived from them, pass their own
                // message through to the caller.
                if (ex is WeltetiaDataSourceException ||
                    ex is WeltetiaDashboardFiltersException)
                {
                    errorMessage = ex.Message;
                }

                // Serializes as {"success":false,"message":"..."}.
                var ajaxResponse = new
                {
                    success = false,
                    message = errorMessage
                };

                // CreateResponse calls Response.Clear, which discards whatever output the failed
                // branch had buffered.
                CreateResponse(JsonConvert.SerializeObject(ajaxResponse));
            }
        }

        /// <summary>
        /// Returns the request's WebPartId as it is, so the result is null when the parameter is
        /// absent. The field is overwritten only by a non-empty value: a request with WebPartId ""
        /// returns "" and leaves webPartIdProp unchanged.
        /// </summary>
        private string GetWebPartId()
        {
            string webPartId = Request["WebPartId"];

            webPartIdProp = (string.IsNullOrEmpty(webPartId)) ? webPartIdProp : webPartId;

            return webPartId;
        }

        /// <summary>
        /// The id of one filter inside the web part's configuration. The value handlers return an
        /// empty string when it is null or empty.
        /// </summary>
        private string GetFilterID()
        {
            return Request["FilterID"];
        }

        private string GetFeatureVersion(bool Formatted)
        {
            var featureVersion = SharePointUtils.GetFeatureVersion(LicensingHelper.DataPartsFeatureID);

            var resultObject = new
            {
                Version = Formatted ? string.Format("v{0}", featureVersion.ToString()) : featureVersion.ToString()
            };

            if (!Formatted)
            {
                // Version is already a string, so ToString returns the same text.
                return resultObject.Version.ToString();
            }

            return JsonConvert.SerializeObject(resultObject);
        }

        /// <summary>
        /// The cookie name embeds the web part id: for id "abc" the cookie read is
        /// "collab_abc_filterOnSource". A missing cookie and a cookie with a null value both give
        /// an empty string, which callers treat as no filters.
        /// </summary>
        private string GetFiltersAppliedOnSource(string webPartId)
        {
            string cookieKey = string.Format("collab_{0}_filterOnSource", webPartId);

            // The indexer is read twice: once to test for null and once to take the value.
            return Request.Cookies[cookieKey] != null ? (Request.Cookies[cookieKey].Value ?? string.Empty) : string.Empty;
        }

        /// <summary>
        /// The default for every reply except the feature version.
        /// </summary>
        private void CreateResponse(string data)
        {
            CreateResponse(data, "application/json");
        }

        /// <summary>
        /// Clears any buffered output, sets the content type and charset, and writes the preamble
        /// bytes followed by the text. It then closes the output writer so that later page
        /// rendering adds nothing to this body.
        /// </summary>
        private void CreateResponse(string data, string contentType)
        {
            Response.Clear();
            Response.ContentType = contentType;
            Response.Charset = "utf-8";

            // load UTF-8 preamble
            Response.BinaryWrite(new byte[] { 0xEF, 0xBB, 0xBF });

            // Written after the preamble, so the body begins with those bytes and only then the
            // text.
            Response.Output.Write(data);
            Response.Output.Flush();
            Response.Output.Close();
        }

        /// <summary>
        /// Each call creates a new storage object; no storage instance is shared between calls.
        /// </summary>
        private DashboardFiltersConfiguration GetFiltersConfiguration(string webPartID)
        {
            var storageManager = new DashboardFiltersConfigurationStorage();

            return storageManager.Get(webPartID);
        }

        /// <summary>
        /// Called only from SaveAndReturnConfiguration, with the object deserialized from the
        /// request.
        /// </summary>
        private void SaveConfiguration(DashboardFiltersConfiguration config)
        {
            var storageManager = new DashboardFiltersConfigurationStorage();

            storageManager.Save(config);
        }

        /// <summary>
        /// Builds data source configurations for the web part ids that are the keys of
        /// dataPartWebPartSettings, all on the page at pageUrl. Each key's bool says whether
        /// filtering works on rendered data. Only GetWeltetiaDataPartsColumns calls this, with a
        /// single entry. Web parts that are neither grids nor charts, and grids without stored
        /// configuration, are skipped, so the list can be shorter than the dictionary.
        /// </summary>
        private List<DataSourceConfiguration> GetDataSourceConfigForFilters(Dictionary<string, bool> dataPartWebPartSettings, string pageUrl)
        {
            var configurations = new List<DataSourceConfiguration>();

            // A new SPSite and SPWeb are opened from the current context's ids, rather than
            // reusing the context objects, so that this method can dispose them.
            using (SPSite site = new SPSite(SPContext.Current.Site.ID))
            {
                using (SPWeb web = site.OpenWeb(SPContext.Current.Web.ID))
                {
                    // Setting the flag to false makes an access-denied error surface as an
                    // exception, which OnInit turns into a JSON error. Otherwise SharePoint's own
                    // access-denied handling would take over. The finally block restores the
                    // previous value.
                    bool currentCatchAccessDeniedValue = SPSecurity.CatchAccessDeniedException;

                    SPSecurity.CatchAccessDeniedException = false;

                    try
                    {
                        // Shared scope reads the web part properties as stored for all users, not
                        // any one user's personalization.
                        using (SPLimitedWebPartManager wpm = web.GetFile(URLHelper.GetRelativeURL(pageUrl)).GetLimitedWebPartManager(System.Web.UI.WebControls.WebParts.PersonalizationScope.Shared))
                        {
                            foreach (string webPartId in dataPartWebPartSettings.Keys)
                            {
                                // Any web part that is neither a grid nor a chart is passed over
                                // by the checks below.
                                var webPart = wpm.WebParts[webPartId];

                                if (webPart is WeltetiaDataGridWebPart)
                                {
                                    WeltetiaDataGridWebPart weltetiaDataPart = (WeltetiaDataGridWebPart)webPart;

                                    if (!string.IsNullOrEmpty(weltetiaDataPart.WP_DataSourceConfiguration))
                                    {
                                        // The stored configuration is JSON text on the web part.
                                        // Deserializing it gives a fresh object, so the changes
                                        // below do not alter the web part itself.
                                        DataSourceConfiguration dataSourceConfig = JsonConvert.DeserializeObject<DataSourceConfiguration>(weltetiaDataPart.WP_DataSourceConfiguration);

                                        // List Remove drops only the first occurrence of the field
                                        // name.
                                        if (dataSourceConfig.SelectedFields.Contains("Attachment(s)"))
                                        {
                                            dataSourceConfig.SelectedFields.Remove("Attachment(s)");
                                        }

                                        // Sorting is cleared on every returned configuration.
                                        // Grouping and top are cleared only when the web part's
                                        // bool is false, so with rendered-data filtering the
                                        // grid's grouping and its top-N limit still shape the
                                        // source.
                                        dataSourceConfig.SortOperations = null;

                                        if (!dataPartWebPartSettings[webPartId])
                                        {
                                            dataSourceConfig.GroupOperation = null;
                                            dataSourceConfig.TopOperation = null;
                                        }

                                        configurations.Add(dataSourceConfig);
                                    }
                                }
                                else if (webPart is WeltetiaChartWebPart)
                                {
                                    // Chart web parts have no grid JSON. Their provider
                                    // configuration is looked up with the web part id, passed
                                    // twice, and then converted to a data source.
                                    var providerConfig = ProviderManager.GetProvider(webPartId, webPartId, string.Empty).Configuration;

                                    // The web part's bool goes into both the second and the fourth
                                    // argument positions. What each argument controls is decided
                                    // inside ConvertChartProviderToDataSource.
                                    configurations.Add(Utils.DataSourceConverter.ConvertChartProviderToDataSource(providerConfig, dataPartWebPartSettings[webPartId], true, dataPartWebPartSettings[webPartId], true, false));
                                }
                            }
                        }
                    }
                    finally
                    {
                        // Restored first, so the flag is reset even if the following step throws.
                        SPSecurity.CatchAccessDeniedException = currentCatchAccessDeniedValue;

                        if (SPContext.Current.Web.CurrentUser == null)
                        {
                            web.Dispose();
                        }
                    }
                }
            }

            return configurations;
        }

        /// <summary>
        /// Maps each connection of one filter to a data source configuration for the web part that
        /// connection targets. The filter configuration is loaded from storage unless the caller
        /// passes it in; CreateHierarchicalDateStructure does so to avoid a second load. An unknown
        /// filterID gives an empty dictionary. Connections to other web part types, or to grids
        /// without stored configuration, are left out.
        /// </summary>
        private Dictionary<FilterConnection, DataSourceConfiguration> GetDataSourceConfigForFilters(string webPartId, string pageUrl, string filterID, DashboardFiltersConfiguration filterConfiguration = null)
        {
            // The ?? operator loads from storage only when no configuration was passed in.
            filterConfiguration = filterConfiguration ?? new DashboardFiltersConfigurationStorage().Get(webPartId);

            var webPartsSource = new Dictionary<FilterConnection, DataSourceConfiguration>();

            // For an unknown filter no SharePoint objects are opened at all.
            if (filterConfiguration.Filters.ContainsKey(filterID))
            {
                using (SPSite site = new SPSite(SPContext.Current.Site.ID))
                {
                    using (SPWeb web = site.OpenWeb(SPContext.Current.Web.ID))
                    {
                        bool currentCatchAccessDeniedValue = SPSecurity.CatchAccessDeniedException;

                        SPSecurity.CatchAccessDeniedException = false;

                        try
                        {
                            using (SPLimitedWebPartManager wpm = web.GetFile(URLHelper.GetRelativeURL(pageUrl)).GetLimitedWebPartManager(System.Web.UI.WebControls.WebParts.PersonalizationScope.Shared))
                            {
                                foreach (var filterConnection in filterConfiguration.Filters[filterID].Connections)
                                {
                                    var webPart = wpm.WebParts[filterConnection.WebPartID];

                                    if (webPart is WeltetiaDataGridWebPart)
                                    {
                                        WeltetiaDataGridWebPart weltetiaDataPart = (WeltetiaDataGridWebPart)webPart;

                                        if (!string.IsNullOrEmpty(weltetiaDataPart.WP_DataSourceConfiguration))
                                        {
                                            DataSourceConfiguration dataSourceConfig = JsonConvert.DeserializeObject<DataSourceConfiguration>(weltetiaDataPart.WP_DataSourceConfiguration);

                                            // Only the values of the connection field are used to calculate the distinct values
                                            dataSourceConfig.SelectedFields = null;
                                            // Sorting is cleared along with the selected fields.
                                            dataSourceConfig.SortOperations = null;

                                            // Example: a grid grouped by region with a top-10
                                            // limit keeps both when ApplyFilterOnRenderedData is
                                            // true, so the values come from what the grid shows.
                                            // When it is false, the values come from the
                                            // ungrouped, unlimited source.
                                            if (!filterConnection.ApplyFilterOnRenderedData)
                                            {
                                                dataSourceConfig.GroupOperation = null;
                                                dataSourceConfig.TopOperation = null;
                                            }

                                            // The connection object itself is the key, so callers
                                            // read ConnectionField and WebPartID back from it.
                                            webPartsSource.Add(filterConnection, dataSourceConfig);
                                        }
                                    }
                                    else if (webPart is WeltetiaChartWebPart)
                                    {
                                        var providerConfig = ProviderManager.GetProvider(filterConnection.WebPartID, filterConnection.WebPartID, string.Empty).Configuration;

                                        // Unlike the overload above, the second argument here is
                                        // always false, while ApplyFilterOnRenderedData goes into
                                        // the fourth.
                                        webPartsSource.Add(filterConnection, Utils.DataSourceConverter.ConvertChartProviderToDataSource(providerConfig, false, true, filterConnection.ApplyFilterOnRenderedData, true, false));
                                    }
                                }
                            }
                        }
                        finally
                        {
                            SPSecurity.CatchAccessDeniedException = currentCatchAccessDeniedValue;

                            if (SPContext.Current.Web.CurrentUser == null)
                            {
                                web.Dispose();
                            }
                        }
                    }
                }
            }

            return webPartsSource;
        }

        /// <summary>
        /// Lists the grid and chart web parts on the page, each with its id, a localized short type
        /// name and its title, for the configuration wizard. OfType first drops every result of
        /// GetWebPartsInPage that is not a SharePoint WebPartPages.WebPart.
        /// </summary>
        private List<WeltetiaWebParts> GetWeltetiaWebParts(string pageUrl)
        {
            var wpSelection = SharePointUtils.GetWebPartsInPage(pageUrl).OfType<Microsoft.SharePoint.WebPartPages.WebPart>().ToList();

            List<WeltetiaWebParts> webParts = new List<WeltetiaWebParts>();

            foreach (var webPart in wpSelection)
            {
                if (webPart is WeltetiaDataGridWebPart)
                {
                    webParts.Add(new WeltetiaWebParts(webPart.ID, DashboardFiltersLocalizationHelper.Settings.GetLocalizedCommonString("Weltetia_DataGrid_ShortName"), webPart.Title));
                }
                else if (webPart is WeltetiaChartWebPart)
                {
                    webParts.Add(new WeltetiaWebParts(webPart.ID, DashboardFiltersLocalizationHelper.Settings.GetLocalizedCommonString("Weltetia_Chart_ShortName"), webPart.Title));
                }
            }

            return webParts;
        }

        /// <summary>
        /// Returns the stored configuration as JSON. If storage returns null, JsonConvert
        /// serializes it as the text "null".
        /// </summary>
        private string GetConfiguration(string webPartID)
        {
            var config = GetFiltersConfiguration(webPartID);

            return JsonConvert.SerializeObject(config);
        }

        /// <summary>
        /// Combines the stored configuration and the page's grid and chart web parts into one
        /// object, {configuration, webParts}, so the wizard needs a single request.
        /// </summary>
        private string GetWizardConfiguration(string webPartID, string pageUrl)
        {
            var config = GetFiltersConfiguration(webPartID);

            var webParts = GetWeltetiaWebParts(pageUrl);

            var ajaxResponse = new
            {
                configuration = config,
                webParts = webParts
            };

            return JsonConvert.SerializeObject(ajaxResponse);
        }

        /// <summary>
        /// Order matters: the configuration is saved first, then contextual filters are pushed to
        /// the web parts, and finally the same object is returned. If pushing fails, the
        /// configuration stays saved and the client receives the JSON error reply.
        /// </summary>
        private void SaveAndReturnConfiguration(string webPartID, string pageUrl)
        {
            // If the "configuration" parameter is missing, JsonConvert.DeserializeObject receives
            // null and throws. That exception ends in OnInit's generic error message.
            var config = JsonConvert.DeserializeObject<DashboardFiltersConfiguration>(Request["configuration"]);

            // Save the new filtering configuration
            SaveConfiguration(config);

            // Add the contextual filter predicates to the web part data sources
            InsertContextualFiltersToOriginalDataSource(webPartID, config.Filters.Where((x) => x.Value.FilterType == FilterType.CurrentUser || x.Value.FilterType == FilterType.QueryString).Select((x) => x.Value), pageUrl);

            // The reply is the configuration as received, serialized again. Only its CurrentUser
            // and QueryString filters were passed on above.
            CreateResponse(JsonConvert.SerializeObject(config));
        }

        /// <summary>
        /// Rewrites the contextual filters of every grid and chart web part on the page at pageUrl.
        /// Each web part's stored list is replaced by one entry per contextual filter that has a
        /// connection to it, each tagged with connectingWebPartID. Web parts with no matching
        /// filter get an empty list and are still saved. contextualFilters is a lazy LINQ query and
        /// is evaluated again for each web part.
        /// </summary>
        private void InsertContextualFiltersToOriginalDataSource(string connectingWebPartID, IEnumerable<DashboardFilter> contextualFilters, string pageUrl)
        {
                using (SPSite site = new SPSite(SPContext.Current.Site.ID))
                {
                    using (SPWeb web = site.OpenWeb(SPContext.Current.Web.ID))
                    {
                        bool currentCatchAccessDeniedValue = SPSecurity.CatchAccessDeniedException;

                        SPSecurity.CatchAccessDeniedException = false;

                        try
                        {
                            using (SPLimitedWebPartManager wpm = web.GetFile(URLHelper.GetRelativeURL(pageUrl)).GetLimitedWebPartManager(System.Web.UI.WebControls.WebParts.PersonalizationScope.Shared))
                            {
                                // This walks every web part on the page, not just those named by
                                // connections. As a result, entries added earlier by any
                                // connecting web part are discarded, not only those from
                                // connectingWebPartID.
                                foreach (Microsoft.SharePoint.WebPartPages.WebPart webPart in wpm.WebParts)
                                {
                                    if (webPart is WeltetiaDataGridWebPart)
                                    {
                                        WeltetiaDataGridWebPart weltetiaDataPart = (WeltetiaDataGridWebPart)webPart;

                                        if (!string.IsNullOrEmpty(weltetiaDataPart.WP_GridConfiguration))
                                        {
                                            DataGridConfiguration dataGridConfig = JsonConvert.DeserializeObject<DataGridConfiguration>(weltetiaDataPart.WP_GridConfiguration);

                                            if (dataGridConfig.ContextualFilters != null && dataGridConfig.ContextualFilters.Count > 0)
                                            {
                                                // Clearing the currently available ContextualFilters
                                                dataGridConfig.ContextualFilters.Clear();
                                            }

                                            // Creating a new ContextualFilter list
                                            dataGridConfig.ContextualFilters = new List<ContextualFilter>();

                                            // Refill the ContextualFilters property
                                            foreach (var dashboardFilter in contextualFilters.Where(x => x.Connections.Any(y => y.WebPartID.Equals(dataGridConfig.WebPartID))))
                                            {
                                                // The entry is added first and then fetched again
                                                // through Last(), so the type fields set below apply
                                                // to the entry just added. ColumnName comes from the
                                                // first connection that targets this grid.
                                                dataGridConfig.ContextualFilters.Add(new ContextualFilter()
                                                {
                                                    ConnectingWebPartID = connectingWebPartID,
                                                    ColumnName = dashboardFilter.Connections.First(x => x.WebPartID.Equals(dataGridConfig.WebPartID)).ConnectionField
                                                });

                                                // A CurrentUser filter in any mode other than
                                                // Username or Custom leaves the entry with only
                                                // ConnectingWebPartID and ColumnName set.
                                                switch (dashboardFilter.FilterType)
                                                {
                                                    case FilterType.CurrentUser:
                                                        ContextualFilter currentUserDataGridFilter = dataGridConfig.ContextualFilters.Last();

                                                        // Username maps to a plain current-user filter.
                                                        // Custom maps to a filter on the user property named
                                                        // by CurrentUserCustomProperty.
                                                        if (dashboardFilter.CurrentUserMode == CurrentUserFilterMode.Username)
                                                        {
                                                            currentUserDataGridFilter.Type = ContextualFilterType.CurrentUser;
                                                        }
                                                        else if (dashboardFilter.CurrentUserMode == CurrentUserFilterMode.Custom)
                                                        {
                                                            currentUserDataGridFilter.Type = ContextualFilterType.CurrentUserProperty;
                                                            currentUserDataGridFilter.UserPropertyToRetrieve = dashboardFilter.CurrentUserCustomProperty;
                                                        }

                                                        break;
                                                    case FilterType.QueryString:
                                                        ContextualFilter queryStringDataGridFilter = dataGridConfig.ContextualFilters.Last();

                                                        // The query-string parameter name and the dashboard
                                                        // filter's MultiplePhraseDelimiter are copied as
                                                        // they are.
                                                        queryStringDataGridFilter.Type = ContextualFilterType.TextQueryString;
                                                        queryStringDataGridFilter.QueryStringParameterName = dashboardFilter.QueryStringParameterName;
                                                        queryStringDataGridFilter.QueryStringValuesDelimiter = dashboardFilter.MultiplePhraseDelimiter;

                                                        break;
                                                    default:
                                                        break;
                                                }
                                            }

                                            // The grid is saved under the WebPartID stored inside
                                            // its deserialized configuration, which is also the id
                                            // the filters above were matched against.
                                            DataGridWPPropertyManager.SaveChanges(dataGridConfig.WebPartID, JsonConvert.SerializeObject(dataGridConfig), DataGridWPPropertyManager.ConfigurationType.GridConfiguration);
                                        }
                                    }
                                    else if (webPart is WeltetiaChartWebPart)
                                    {
                                        WeltetiaChartWebPart weltetiaChartPart = (WeltetiaChartWebPart)webPart;
                                        if (!string.IsNullOrEmpty(weltetiaChartPart.WP_ChartConfiguration))
                                        {
                                            // Charts use their own ContextualFilter and
                                            // ContextualFilterType from Charts.DAL.Charts. These
                                            // are separate types from the grid's, so the mapping
                                            // is written out a second time.
                                            var chartConfiguration = JsonConvert.DeserializeObject<Charts.DAL.Charts.ChartConfiguration>(weltetiaChartPart.WP_ChartConfiguration);

                                            if (chartConfiguration.ContextualFilters != null && chartConfiguration.ContextualFilters.Count > 0)
                                            {
                                                // Clearing the currently available ContextualFilters
                                                chartConfiguration.ContextualFilters.Clear();
                                            }

                                            // Creating a new ContextualFilter list
                                            chartConfiguration.ContextualFilters = new List<Charts.DAL.Charts.ContextualFilter>();

                                            // Refill the ContextualFilters property
                                            foreach (var dashboardFilter in contextualFilters.Where(x => x.Connections.Any(y => y.WebPartID.Equals(chartConfiguration.WebPartId))))
                                            {
                                                // Unlike the grid path, the entry is filled
                                                // completely and added to the list at the end.
                                                var chartContextualFilter = new Charts.DAL.Charts.ContextualFilter();

                                                chartContextualFilter.ConnectingWebPartID = connectingWebPartID;
                                                chartContextualFilter.ColumnName = dashboardFilter.Connections.First(x => x.WebPartID.Equals(chartConfiguration.WebPartId)).ConnectionField;

                                                switch (dashboardFilter.FilterType)
                                                {
                                                    case FilterType.CurrentUser:

                                                        if (dashboardFilter.CurrentUserMode == CurrentUserFilterMode.Username)
                                                        {
                                                            chartContextualFilter.Type = Weltetia.Charts.DAL.Charts.ContextualFilterType.CurrentUser;
                                                        }
                                                        else if (dashboardFilter.CurrentUserMode == CurrentUserFilterMode.Custom)
                                                        {
                                                            chartContextualFilter.Type = Weltetia.Charts.DAL.Charts.ContextualFilterType.CurrentUserProperty;
                                                            chartContextualFilter.UserPropertyToRetrieve = dashboardFilter.CurrentUserCustomProperty;
                                                        }

                                                        break;
                                                    case FilterType.QueryString:

                                                        chartContextualFilter.Type = Weltetia.Charts.DAL.Charts.ContextualFilterType.TextQueryString;
                                                        chartContextualFilter.QueryStringParameterName = dashboardFilter.QueryStringParameterName;
                                                        chartContextualFilter.QueryStringValuesDelimiter = dashboardFilter.MultiplePhraseDelimiter;

                                                        break;
                                                    default:
                                                        break;
                                                }

                                                chartConfiguration.ContextualFilters.Add(chartContextualFilter);
                                            }

                                            // A new ChartConfigurationManager is created for each
                                            // chart, and the chart is saved even when its filter
                                            // list ended up empty.
                                            new Charts.DAL.Managers.ChartConfigurationManager(true).Save(chartConfiguration);
                                        }
                                    }
                                }

                            }
                        }
                        finally
                        {
                            // Only the flag is restored here; the SPWeb and SPSite are released by
                            // their using blocks.
                            SPSecurity.CatchAccessDeniedException = currentCatchAccessDeniedValue;
                        }
                    }
                }
        }

        /// <summary>
        /// Returns the columns of one grid or chart web part as JSON. A value of "true" or "1", in
        /// any letter case, selects rendered-data mode, in which the data source reports its viewed
        /// columns through GetColumnsToView with a default preview configuration. Any other value
        /// reports all columns. When no configuration is found, the result is an empty string
        /// rather than JSON.
        /// </summary>
        private string GetWeltetiaDataPartsColumns(string dataPartWebPartID, string isFilterOnRenderedField, string pageURL)
        {
            var requestedColumns = new Dictionary<string, bool>();

            // Example: "TRUE" and "1" give true, while "yes" and "" give false. A null value
            // throws.
            bool resultNeedsFormatting = isFilterOnRenderedField.Equals("true", StringComparison.OrdinalIgnoreCase) || isFilterOnRenderedField.Equals("1", StringComparison.OrdinalIgnoreCase);

            // The single dictionary entry both names the web part and tells
            // GetDataSourceConfigForFilters whether to keep grouping and top.
            requestedColumns.Add(dataPartWebPartID, resultNeedsFormatting);

            var configs = GetDataSourceConfigForFilters(requestedColumns, pageURL);

            if (configs != null && configs.Count > 0)
            {
                // Only the first configuration is used; with a single requested id the list holds
                // at most one.
                var dataSource = DataSourceFactory.GetDataSource(configs[0]);

                if (resultNeedsFormatting)
                {
                    var result = dataSource.GetColumnsToView(new DataPreviewConfiguration());

                    return JsonConvert.SerializeObject(result);
                }
                else
                {
                    var result = dataSource.GetAllColumns();

                    return JsonConvert.SerializeObject(result);
                }
            }

            return string.Empty;
        }

        private string GetWeltetiaDataPartsWebParts(string pageUrl)
        {
            // Uses the same list as the wizard configuration, without the stored filter
            // configuration.
            var result = GetWeltetiaWebParts(pageUrl);

            return JsonConvert.SerializeObject(result);
        }

        /// <summary>
        /// Returns the user profile properties from SharePointUtils as a JSON array. ToList
        /// materializes the sequence before serialization.
        /// </summary>
        private string GetUserProfileProperties()
        {
            var result = SharePointUtils.GetUserProfileProperties().ToList();

            return JsonConvert.SerializeObject(result);
        }

        /// <summary>
        /// Builds the date drop-down tree for one filter. The configuration is loaded once and
        /// handed to GetDataSourceConfigForFilters. Distinct DateTime values are then collected
        /// across every connected source, under the cookie filters, and grouped by the filter's
        /// DropdownDateFieldComponents. An empty or unknown filterID gives an empty string.
        /// </summary>
        private string CreateHierarchicalDateStructure(string webPartId, string pageUrl, string filterID, string filterAppliedOnSource)
        {
            if (!string.IsNullOrEmpty(filterID))
            {
                var filterConfiguration = GetFiltersConfiguration(webPartId);

                // The filter must exist here as well, because the indexer below would throw for a
                // missing key.
                if (filterConfiguration.Filters.ContainsKey(filterID))
                {
                    var dataSourceConfigsDictionary = GetDataSourceConfigForFilters(webPartId, pageUrl, filterID, filterConfiguration);

                    var filterDataPartsAppliedOnSource = new List<WeltetiaFilterOnSource>();

                    if (!string.IsNullOrEmpty(filterAppliedOnSource))
                    {
                        // The cookie holds a JSON list of WeltetiaFilterOnSource. Malformed text
                        // makes JsonConvert throw, which ends in OnInit's generic error reply.
                        filterDataPartsAppliedOnSource = JsonConvert.DeserializeObject<List<WeltetiaFilterOnSource>>(filterAppliedOnSource);
                    }

                    return JsonConvert.SerializeObject(DashboardFiltersBuilder.BuildHierarchicalDateStructure(DashboardFiltersBuilder.GetUnifiedDistinctValues<DateTime>(dataSourceConfigsDictionary, filterDataPartsAppliedOnSource),
                                                                                                          filterConfiguration.Filters[filterID].DropdownDateFieldComponents));
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Collects distinct values of type T for one filter across all of its connected sources.
        /// Only GetTextDistinctValues calls it, with string. An unknown filterID is not checked
        /// here: GetDataSourceConfigForFilters returns an empty dictionary and
        /// DashboardFiltersBuilder decides the result.
        /// </summary>
        private string GetDistinctValues<T>(string webPartId, string pageUrl, string filterID, bool sortFields, string filterAppliedOnSource)
        {
            if (!string.IsNullOrEmpty(filterID))
            {
                var dataSourceConfigsDictionary = GetDataSourceConfigForFilters(webPartId, pageUrl, filterID);

                var filterDataPartsAppliedOnSource = new List<WeltetiaFilterOnSource>();

                if (!string.IsNullOrEmpty(filterAppliedOnSource))
                {
                    filterDataPartsAppliedOnSource = JsonConvert.DeserializeObject<List<WeltetiaFilterOnSource>>(filterAppliedOnSource);
                }

                var uniqueValues = DashboardFiltersBuilder.GetUnifiedDistinctValues<T>(dataSourceConfigsDictionary, filterDataPartsAppliedOnSource);

                // The count check skips Sort on an empty list. For strings, List Sort uses the
                // default comparer, which orders by the current culture.
                if (sortFields && uniqueValues.Count > 0)
                {
                    uniqueValues.Sort();
                }

                return JsonConvert.SerializeObject(uniqueValues);
            }

            return string.Empty;
        }

        /// <summary>
        /// Works like the text distinct values, but a non-empty searchValue adds a filter to each
        /// connected source requiring its connection field to begin with that text. The new filter
        /// is joined with AND to the source's existing filters. Example: "Ber" on a City connection
        /// keeps "Berlin" and "Bern" and drops "Paris". The result is always sorted.
        /// </summary>
        private string GetSuggestions(string webPartId, string pageUrl, string filterID, string searchValue, string filterAppliedOnSource)
        {
            if (!string.IsNullOrEmpty(filterID))
            {
                var dataSourceConfigsDictionary = GetDataSourceConfigForFilters(webPartId, pageUrl, filterID);

                if (!string.IsNullOrEmpty(searchValue))
                {
                    foreach (var dataSourceConfigEntry in dataSourceConfigsDictionary)
                    {
                        // Some configurations carry a null FilterOperations, so a list is created
                        // before Add is called.
                        if (dataSourceConfigEntry.Value.FilterOperations == null)
                        {
                            dataSourceConfigEntry.Value.FilterOperations = new List<FilterOperation>();
                        }

                        // Each filter uses its own connection's field. The operation exists only
                        // on the configurations built for this request; nothing here saves them to
                        // the web parts.
                        dataSourceConfigEntry.Value.FilterOperations.Add(new FilterOperation(dataSourceConfigEntry.Key.ConnectionField,
                                                                                    FilterOperationType.BeginsWith,
                                                                                    LogicalType.AND,
                                                                                    Weltetia.Data.Sources.Operations.FilterType.Static,
                                                                                    searchValue,
                                                                                    "Text"));
                    }
                }

                var filterDataPartsAppliedOnSource = new List<WeltetiaFilterOnSource>();

                if (!string.IsNullOrEmpty(filterAppliedOnSource))
                {
                    filterDataPartsAppliedOnSource = JsonConvert.DeserializeObject<List<WeltetiaFilterOnSource>>(filterAppliedOnSource);
                }

                // Values are read as strings whatever the column type, since the added filter
                // compares text.
                var uniqueValues = DashboardFiltersBuilder.GetUnifiedDistinctValues<string>(dataSourceConfigsDictionary, filterDataPartsAppliedOnSource);

                if (uniqueValues.Count > 0)
                {
                    uniqueValues.Sort();
                }

                return JsonConvert.SerializeObject(uniqueValues);
            }

            return string.Empty;
        }

        /// <summary>
        /// Returns the JSON of the lowest and highest values across the connected sources, as
        /// computed by GetUnifiedMinMaxValues under the cookie filters. An empty filterID gives an
        /// empty string.
        /// </summary>
        private string GetMinMaxValues(string webPartId, string pageUrl, string filterID, string filterAppliedOnSource)
        {
            if (!string.IsNullOrEmpty(filterID))
            {
                var dataSourceConfigsDictionary = GetDataSourceConfigForFilters(webPartId, pageUrl, filterID);

                var filterDataPartsAppliedOnSource = new List<WeltetiaFilterOnSource>();

                if (!string.IsNullOrEmpty(filterAppliedOnSource))
                {
                    filterDataPartsAppliedOnSource = JsonConvert.DeserializeObject<List<WeltetiaFilterOnSource>>(filterAppliedOnSource);
                }

                return JsonConvert.SerializeObject(DashboardFiltersBuilder.GetUnifiedMinMaxValues(dataSourceConfigsDictionary, filterDataPartsAppliedOnSource));
            }

            return string.Empty;
        }

        #region Helper classes

        /// <summary>
        /// The values of the "Method" request parameter that OnInit dispatches on. Each constant
        /// equals its own name, so a request must send exactly, for example, "GetMinMaxValues",
        /// with matching case.
        /// </summary>
        internal static class RequestMethods
        {
            internal const string GetConfiguration = "GetConfiguration";
            internal const string GetWizardConfiguration = "GetWizardConfiguration";
            internal const string SaveConfiguration = "SaveConfiguration";
            internal const string GetWeltetiaDataPartsWebParts = "GetWeltetiaDataPartsWebParts";
            internal const string GetWeltetiaDataPartsColumns = "GetWeltetiaDataPartsColumns";
            internal const string GetUserProfileProperties = "GetUserProfileProperties";
            internal const string GetTextDistinctValues = "GetTextDistinctValues";
            internal const string GetHierarchicalDateValues = "GetHierarchicalDateValues";
            internal const string GetSuggestions = "GetSuggestions";
            internal const string GetMinMaxValues = "GetMinMaxValues";
            internal const string GetFeatureVersion = "GetFeatureVersion";
        }

        #endregion
    }
}
