/*
 * Exposes the chart web part's server operations as public methods that take string arguments and
 * return JSON or XML text. Most data methods follow one path: ProviderManager.GetProvider resolves
 * a data provider from the web part id and configuration name, ChartConfigurationManager loads the
 * stored chart configuration for the same id, the provider does the work, and Json.NET serializes
 * the result. Export and import methods move chart and provider settings between chart web parts
 * through SharePoint's limited web part manager. ParseExportedCharts caches an uploaded file under
 * the web part id for ImportChart to read back. Licensing and farm methods wrap helper calls and
 * turn exceptions into JSON error text.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Xml;
using Weltetia.Charts.DAL;
using Weltetia.Charts.DAL.Providers;
using Weltetia.Charts.DAL.Operations;
using Weltetia.Charts.Logs;
using Weltetia.Common.Utils;
using Weltetia.Common.Utils.Extension;
using Weltetia.Common.Utils.JSONConverter;
using Weltetia.Licensing;
using Weltetia.Licensing.Base;
using Weltetia.Charts.DAL.Exporters;
using Weltetia.Charts.DAL.Managers;
using Weltetia.Common.Security;
using JohnHolliday.Caml.Net;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Newtonsoft.Json;
using System.Text;
using Weltetia.Charts.DAL.Charts;
using Weltetia.Charts.Business.Helpers;
using System.Reflection;
using Microsoft.SharePoint.WebPartPages;
using System.Web.UI.WebControls.WebParts;
using System.Xml.Linq;
using Newtonsoft.Json.Linq;
using Weltetia.Charts.Business.ProviderResponse;
using Weltetia.Common;
using WebPart = System.Web.UI.WebControls.WebParts.WebPart;
using Weltetia.Data.Sources;

namespace Weltetia.Charts.Business
{
    /// <summary>
    /// Data Provider back-end json service
    /// </summary>
    public class WebService
    {
        #region Constants
        private const string FeatureDisplayName = "WeltetiaChartsWP";
        #endregion

        #region Data Provider Service Methods

        /// <summary>
        /// Get list of available providers types (Excel, SharePoint, SQL...)
        /// </summary>
        /// <returns>Weltetia Json Data Provider Response</returns>
        public string GetProviderTypes()
        {
            // The offered provider types come from the version manager, not from a fixed list in
            // this class. Whatever it returns is serialized unchanged, so its shape is exactly
            // what the client receives.
            Managers.Base.IVersionManager versionManager = new Managers.VersionManager();
            var providers = versionManager.GetAvailableProviders();

            return JsonConvert.SerializeObject(providers); // Serialize the provider types list response in JSON format
        }

        /// <summary>
        /// Get provider configuration names
        /// </summary>
        /// <param name="webPartId">WebPart Instance Id</param>
        /// <returns>Weltetia Json Data Provider Response</returns>
        public string GetProviderNames(string webPartId)
        {
            // The manager is built with true, the same argument every configuration and export
            // manager in this class receives. GetNames looks up the saved provider configuration
            // names for this one web part.
            var proivderManager = new DAL.Managers.ProviderConfigurationManager(true);
            var list = proivderManager.GetNames(webPartId);

            return JsonConvert.SerializeObject(list); // Serialize the provider configuration names list response in JSON format
        }

        /// <summary>
        /// Get saved provider configuration by name or new configuration if does not exists
        /// </summary>
        /// <param name="webPartId">WebPart Instance Id</param>
        /// <param name="name">Provider Config name</param>
        /// <returns>Weltetia Json Data Provider Response</returns>
        public string GetProviderConfiguration(string webPartId, string name, string IsDynamicFilter)
        {
            // For list providers only, the stored chart configuration is reconciled with the list
            // before the reply is built. ChangeTitleToDisplayName may rewrite column references in
            // both the provider and the chart configuration. UpdateListProvider may refresh the
            // provider from the list. Each call reports through its ref flag whether it changed
            // anything.
            Providers.Base.IDataProvider Provider = ProviderManager.GetProvider(webPartId, name, IsDynamicFilter);
            if (Provider.Configuration.Type == ProviderType.List) {
                var chartConfigManager = new ChartConfigurationManager(true);
                ChartConfiguration chartConfigInstance = chartConfigManager.Get(webPartId);
                if (chartConfigInstance != null) {
                    bool bChartConfigChanged = false;
                    bool bListProviderChanged = false;

                    Provider = ChartBuilder.ChangeTitleToDisplayName(Provider,ref chartConfigInstance,ref bChartConfigChanged);
                    Provider = Weltetia.Charts.Business.Helpers.SPObjects.UpdateListProvider(Provider,ref bListProviderChanged);
                    // Both configurations are saved together when either flag is set, so chart and
                    // provider settings are written as a pair. When neither flag is set, nothing
                    // is written and the call stays a plain read.
                    if (bChartConfigChanged || bListProviderChanged) {
                        chartConfigManager.Save(chartConfigInstance);
                        ProviderManager.SaveState(Provider.Configuration);  
                    }
                }                
            }
            
            // The provider's configuration is returned whether or not it was saved. For non-list
            // providers, or when no chart configuration is stored, no reconciliation runs before
            // it is serialized.
            return JsonConvert.SerializeObject(Provider.Configuration);    // Serialize the provider configuration response in JSON format
        }

        /// <summary>
        /// Save provider configuration
        /// </summary>
        /// <param name="configuration">Weltetia provider configuration in JSON format</param>
        /// <returns>Weltetia code validation response</returns>
        public string SaveProviderConfiguration(string configuration)
        {
            // The method takes no separate web part id, so the record being saved is identified
            // only by what the deserialized configuration object carries.
            var webpartConfiguration = JsonConvert.DeserializeObject<ProviderConfiguration>(configuration);  // Deserialize Weltetia provider configuration
            // A group-by with a column name but no aggregate function is rejected before anything
            // is stored. For example, ColumnName "Region" with an empty Functions list throws the
            // localized aggregate-function message. A null GroupBy or an empty column name skips
            // the check entirely.
            if (webpartConfiguration.GroupBy != null && !string.IsNullOrEmpty(webpartConfiguration.GroupBy.ColumnName) && webpartConfiguration.GroupBy.Functions.Count == 0)
            {
                throw new WeltetiaChartsException(ChartsLocalizationHelper.Settings.GetLocalizedString("WP_Charts_AggregateFunction"));
            }
            ProviderManager.SaveState(webpartConfiguration);                                        // Save the provider configuration state

            // An empty InfoResponse is the success reply. A failed check or save surfaces as an
            // exception to the caller rather than as an error object.
            return JsonConvert.SerializeObject(new ProviderResponse.InfoResponse());                 // Serialize the provider configuration response in JSON format
        }

        /// <summary>
        /// Saves view configuration
        /// </summary>
        /// <param name="webPartId">WebPart Instance Id</param>
        /// <param name="name">Provider Config name</param>
        /// <param name="viewId">SharePoint View ID</param>
        /// <returns>Weltetia Json Data Provider Response</returns>
        public string SaveView(string webPartId, string name, string viewId)
        {
            // The provider is loaded, switched to the given view through SetView, and its
            // configuration saved straight away. The view change therefore persists without a
            // separate SaveProviderConfiguration call. Like most lookups here, it passes an empty
            // dynamic-filter argument.
            Providers.Base.IDataProvider provider = ProviderManager.GetProvider(webPartId, name, string.Empty);
            provider.SetView(viewId);
            ProviderManager.SaveState(provider.Configuration);
            return JsonConvert.SerializeObject(new ProviderResponse.InfoResponse());        // Serialize the provider configuration response in JSON format
        }

        /// <summary>
        /// Connect to data source
        /// </summary>
        /// <param name="webPartId">WebPart Instance Id</param>
        /// <param name="name">Provider Config name</param>
        /// <param name="url">URL address of a SharePoint site, list or Excel file</param>
        /// <returns>Weltetia JSON Data Provider Connection Response</returns>
        public string Connect(string webPartId, string name, string url)
        {

            // The provider's Connect result for the URL is serialized directly. Unlike SaveView,
            // this method makes no SaveState call of its own.
            Providers.Base.IDataProvider Provider = ProviderManager.GetProvider(webPartId, name, string.Empty);
            return JsonConvert.SerializeObject(Provider.Connect(url));          // Serialize the provider column response in JSON format
        }

        /// <summary>
        /// Connect To List URL
        /// </summary>
        /// <param name="webPartId">WebPart Instance ID</param>
        /// <param name="name">Provider Config name</param>
        /// <returns>Weltetia JSON DVS Provider Connection Response</returns>
        public string ConnectToListUrl(string webPartId, string name)
        {
            // The provider lookup and the SPListUrlHelper call are chained in one expression. The
            // helper receives the resolved provider, and its return value is serialized as the
            // reply.
            return JsonConvert.SerializeObject(SPListUrlHelper.ConnectToListUrl(ProviderManager.GetProvider(webPartId, name, string.Empty)));
        }

        /// <summary>
        /// Get HotSpot Grid Data
        /// </summary>        
        /// <param name="webPartId">WebPart Instance Id</param>
        /// <param name="name">Provider Config name</param>
        /// <param name="recordsLimit">the number of records per page</param>
        /// <returns>JSON Data Response</returns>
        public string GetHotSpotData(string webPartId, string name, string startRecord, string recordsLimit, string IsDynamicFilter, string HotspotWebPartId, string consumedConnection)
        {
            // Builds one page of filtered grid data plus captions. The provider and chart
            // configuration are loaded and the optional connection filters decoded. ProcessFilters
            // is then applied, and the resulting table is paged and wrapped in a hand-built JSON
            // envelope with count, headers, data and headerColumnMapping.
            Providers.Base.IDataProvider Provider = ProviderManager.GetProvider(webPartId, name, IsDynamicFilter);
            ChartConfiguration chartConfigInstance = new ChartConfigurationManager(true).Get(webPartId);            
            // The display-name conversion runs only when a hotspot web part id is supplied. This
            // two-argument form reports no change flag, and this method saves nothing afterwards.
            if (!string.IsNullOrEmpty(HotspotWebPartId)) {
                Provider = ChartBuilder.ChangeTitleToDisplayName(Provider, ref chartConfigInstance);
            }
            DataTable sales = null;
            List<ConnectionInformation> DynamicFilter = null;
            IList<DataColumnDefinition> dataColumns = null;
            if (!string.IsNullOrEmpty(consumedConnection))
            {
                try
                {
                    // The connection JSON arrives with backslash-escaped quotes. Turning \" back
                    // into a plain quote lets Json.NET parse it; for example
                    // [{\"ConsumerField\":\"Region\"}] becomes [{"ConsumerField":"Region"}].
                    DynamicFilter = JsonConvert.DeserializeObject<List<ConnectionInformation>>(consumedConnection.Replace("\\\"", "\""));
                    foreach (var givenConnection in DynamicFilter)
                    {
                        // Field names and values are URL-decoded before use; for example, a
                        // consumer field of Sales%20Region becomes Sales Region.
                        givenConnection.ConsumerField = Uri.UnescapeDataString(givenConnection.ConsumerField);
                        if (givenConnection.ConsumerConnectionType == ConnectionInformation.ConnectionType.MultiValued)
                        {
                            List<string> multiValued = new List<string>();
                            // Each multi-value entry is decoded and then has single quotes
                            // doubled, with the &apos; entity also turned into two quotes. O'Brien
                            // and O&apos;Brien therefore both end up as O''Brien.
                            foreach (string item in givenConnection.ConsumedMultiValue)
                            {
                                var _item = Uri.UnescapeDataString(item);
                                _item = _item.Replace("'", "''");
                                _item = _item.Replace("&apos;", "''");
                                multiValued.Add(_item);
                            }
                            // ConsumedMultiValue is replaced with a new read-only collection built
                            // from the decoded list, rather than edited item by item.
                            givenConnection.ConsumedMultiValue = new System.Collections.ObjectModel.ReadOnlyCollection<string>(multiValued);
                        }
                        else
                        {
                            // A null or empty single value becomes an empty string before
                            // decoding. The ToString and Replace calls that follow therefore never
                            // see null. The same quote doubling as the multi-value branch is then
                            // applied.
                            givenConnection.Value = givenConnection.Value == null || string.IsNullOrEmpty(givenConnection.Value.ToString()) ? string.Empty : Uri.UnescapeDataString(givenConnection.Value.ToString());
                            givenConnection.Value = givenConnection.Value.ToString().Replace("'", "''");
                            givenConnection.Value = givenConnection.Value.ToString().Replace("&apos;", "''");
                        }
                    }
                }
                catch
                {
                    // Any failure while parsing or decoding the connection data drops the whole
                    // filter set. The grid is then built without dynamic filters instead of
                    // failing the request.
                    DynamicFilter = null;
                }
            }
            // ProcessFilters receives the null table and sets dataColumns through ref. The
            // extension call's arguments are evaluated after ProcessFilters returns, so
            // CopyToDataTableWithColumnCaption sees that column list. It uses the list together
            // with the chart configuration to set column captions.
            sales = ChartBuilder.ProcessFilters(Provider, chartConfigInstance, DynamicFilter, sales, ref dataColumns, "", null, null).CopyToDataTableWithColumnCaption(dataColumns, chartConfigInstance);
            // rowCount is taken before paging, so the envelope reports the full filtered total,
            // not the size of the page.
            int rowCount = sales != null ? sales.Rows.Count : 0;
            int StartRecordNumber;
            int RecordsLimit;
            // Paging applies only when both numbers parse and the limit is below the total. For
            // 250 rows, start 100 and limit 50, the page holds rows 100 to 149. A limit of 300, or
            // a start that is not a number, returns all 250 rows.
            if (int.TryParse(startRecord, out StartRecordNumber) && int.TryParse(recordsLimit, out RecordsLimit) && RecordsLimit < rowCount)
                sales = GetPagedDataTable(sales, StartRecordNumber, RecordsLimit);

            // The mapping table pairs each column's caption with its column name, so headers and
            // data can be related on the client side.
            var headerNames = new List<string>();
            DataTable _headerColumnMapping = new DataTable();
            _headerColumnMapping.Columns.Add("HeaderName", typeof(string));
            _headerColumnMapping.Columns.Add("ColumnName", typeof(string));

            if (sales != null)
            {
                foreach (DataColumn column in sales.Columns)
                {
                    headerNames.Add(column.Caption);
                    DataRow _headerColumnMappingData = _headerColumnMapping.NewRow();
                    _headerColumnMappingData["HeaderName"] = column.Caption;
                    _headerColumnMappingData["ColumnName"] = column.ColumnName;
                    // The column name gets a backslash before each quote only after the raw name
                    // is copied into the mapping. The mapping row therefore keeps the original
                    // name, while the data table carries the altered one.
                    column.ColumnName = column.ColumnName.Replace("\"", "\\\"");
                    _headerColumnMapping.Rows.Add(_headerColumnMappingData);
                }
            }

            // The envelope is assembled with string.Format, with doubled braces emitting literal
            // ones. count is written as a quoted string, and data falls back to an empty JSON
            // array when the table is null.
            return string.Format("{{\"count\":\"{0}\",\"headers\":{1},\"data\":{2},\"headerColumnMapping\":{3}}}", rowCount, SerializeData(headerNames), sales != null ? SerializeData(sales) : "[]", SerializeData(_headerColumnMapping));
        }

        /// <summary>
        /// Get the data.
        /// </summary>
        /// <param name="webPartId">WebPart Instance Id</param>
        /// <param name="name">Provider Config name</param>
        /// <returns>Weltetia JSON Data Preview Response</returns>
        public string GetData(string webPartId, string name)
        {
            // Unlike the paginated overload, this returns only the serialized table from the
            // provider, with no count, headers or paging. It goes through SerializeData, so dates
            // use the custom converter.
            ChartConfiguration chartConfigInstance = new ChartConfigurationManager(true).Get(webPartId);
            Providers.Base.IDataProvider Provider = ProviderManager.GetProvider(webPartId, name, string.Empty);
            return SerializeData(Provider.GetData(chartConfigInstance, null, null));
        }

        /// <summary>
        /// Get paginated data.
        /// </summary>
        /// <param name="webPartId">WebPart Instance Id</param>
        /// <param name="name">Provider Config name</param>
        /// <param name="startRecord">Record to which needs to be started.</param>
        /// <param name="recordsLimit">The number of records per page.</param>
        /// <returns>Weltetia JSON Data Preview Response</returns>
        public string GetData(string webPartId, string name, string configurationStep, string startRecord, string recordsLimit, string IsDynamicFilter, string HotspotWebPartId)
        {
            // Produces the same envelope as GetHotSpotData, but the table comes from a
            // configuration-step preview instead of filter processing.
            Providers.Base.IDataProvider Provider = ProviderManager.GetProvider(webPartId, name, IsDynamicFilter);
            ChartConfiguration chartConfigInstance = new ChartConfigurationManager(true).Get(webPartId);
            if (!string.IsNullOrEmpty(HotspotWebPartId)) {
                Provider = ChartBuilder.ChangeTitleToDisplayName(Provider, ref chartConfigInstance);
            }
            DataTable sales;
            int i;
            int RecordsLimit = 0;
            // The value parsed here does not decide paging. The check below parses recordsLimit
            // again into the same variable.
            RecordsLimit = (int.TryParse(recordsLimit, out RecordsLimit) ? RecordsLimit : 0);
            // configurationStep chooses how much processing the preview includes by setting
            // GetPreviewData's four flags. Step 0 passes all false, step 1 sets only the third
            // flag, step 2 adds the first, step 3 adds the second, and step 4 sets all four. Any
            // other number, or a value that is not a number, falls back to full GetData.
            if (int.TryParse(configurationStep, out i))
            {
                switch (i)
                {
                    case 0:
                        sales = Provider.GetPreviewData(false, false, false, false, chartConfigInstance);
                        break;
                    case 1:
                        sales = Provider.GetPreviewData(false, false, true, false, chartConfigInstance);
                        break;
                    case 2:
                        sales = Provider.GetPreviewData(true, false, true, false, chartConfigInstance);
                        break;
                    case 3:
                        sales = Provider.GetPreviewData(true, true, true, false, chartConfigInstance);
                        break;
                    case 4:
                        sales = Provider.GetPreviewData(true, true, true, true, chartConfigInstance);
                        break;
                    default:
                        sales = Provider.GetData(chartConfigInstance, null, null);
                        break;
                }
            }
            else
            {
                sales = Provider.GetData(chartConfigInstance, null, null);
            }
            // The count is taken before paging, so the envelope reports the full preview total.
            int rowCount = sales != null ? sales.Rows.Count : 0;
            int StartRecordNumber;
            // The paging rule matches GetHotSpotData: both values must parse and the limit must be
            // below the row count.
            if (int.TryParse(startRecord, out StartRecordNumber) && int.TryParse(recordsLimit, out RecordsLimit) && RecordsLimit < rowCount)
                sales = GetPagedDataTable(sales, StartRecordNumber, RecordsLimit);

            var headerNames = new List<string>();
            DataTable _headerColumnMapping = new DataTable();
            _headerColumnMapping.Columns.Add("HeaderName", typeof(string));
            _headerColumnMapping.Columns.Add("ColumnName", typeof(string));
            if (sales != null)
            {
                foreach (DataColumn column in sales.Columns)
                {
                    headerNames.Add(column.Caption);
                    DataRow _headerColumnMappingData = _headerColumnMapping.NewRow();
                    _headerColumnMappingData["HeaderName"] = column.Caption;
                    _headerColumnMappingData["ColumnName"] = column.ColumnName;
                    column.ColumnName = column.ColumnName.Replace("\"", "\\\"");
                    _headerColumnMapping.Rows.Add(_headerColumnMappingData);
                }
            }
            return string.Format("{{\"count\":\"{0}\",\"headers\":{1},\"data\":{2},\"headerColumnMapping\":{3}}}", rowCount, SerializeData(headerNames), sales != null ? SerializeData(sales) : "[]", SerializeData(_headerColumnMapping));
        }

        /// <summary>
        /// Get the data folder preview
        /// </summary>
        /// <param name="webPartId">WebPart Instance Id</param>
        /// <param name="name">Provider Config name</param>
        /// <param name="folderUrl">folder URL</param>
        /// <param name="getDataRecursive">False or True</param>
        /// <returns>Weltetia JSON Data Preview Response</returns>        
        public string GetFolderDataPreview(string webPartId, string name, string folderUrl, string getDataRecursive, string startRecord, string recordsLimit)
        {
            // Reads folder content through GetDataFromFolder, passing the recursion flag through
            // as its raw string. The result is then paged and wrapped like the other data methods.
            Providers.Base.IDataProvider Provider = ProviderManager.GetProvider(webPartId, name, string.Empty);
            ChartConfiguration chartConfigInstance = new ChartConfigurationManager(true).Get(webPartId);
            DataTable sales = Provider.GetDataFromFolder(folderUrl, getDataRecursive);
            int rowCount = sales != null ? sales.Rows.Count : 0;
            int StartRecordNumber;
            int RecordsLimit;
            if (int.TryParse(startRecord, out StartRecordNumber) && int.TryParse(recordsLimit, out RecordsLimit) && RecordsLimit < rowCount)
                sales = GetPagedDataTable(sales, StartRecordNumber, RecordsLimit);

            var headerNames = new List<string>();
            DataTable _headerColumnMapping = new DataTable();
            _headerColumnMapping.Columns.Add("HeaderName", typeof(string));
            _headerColumnMapping.Columns.Add("ColumnName", typeof(string));
            if (sales != null)
            {
                // Unlike GetData and GetHotSpotData, column names here get no quote escaping, so
                // the mapping and the data carry identical names.
                foreach (DataColumn column in sales.Columns)
                {
                    headerNames.Add(column.Caption);
                    DataRow _headerColumnMappingData = _headerColumnMapping.NewRow();
                    _headerColumnMappingData["HeaderName"] = column.Caption;
                    _headerColumnMappingData["ColumnName"] = column.ColumnName;
                    _headerColumnMapping.Rows.Add(_headerColumnMappingData);
                }
            }
            return string.Format("{{\"count\":\"{0}\",\"headers\":{1},\"data\":{2},\"headerColumnMapping\":{3}}}", rowCount, SerializeData(headerNames), sales != null ? SerializeData(sales) : "[]", SerializeData(_headerColumnMapping));
        }

        /// <summary>
        /// Get list of available columns
        /// </summary>
        /// <param name="webPartId">WebPart Instance Id</param>
        /// <param name="name">Provider Config name</param>
        /// <returns>Weltetia JSON DVS Provider Column Response</returns>
        public string GetColumns(string webPartId, string name)
        {
            // Returns the provider's full column list with no chart configuration applied.
            // GetColumnsToView is the variant that takes the configuration into account.
            Providers.Base.IDataProvider Provider = ProviderManager.GetProvider(webPartId, name, string.Empty);
            return JsonConvert.SerializeObject(Provider.GetColumns());          // Serialize the provider column response in JSON format
        }

        /// <summary>
        /// Get list of available columns
        /// </summary>
        /// <returns>Weltetia JSON DVS Provider Column Response</returns>
        public string GetColumnsToView(string webPartId, string name, bool IsDynamicFilter)
        {
            // IsDynamicFilter is a bool here, while the other service methods receive it as a
            // string.
            ChartConfiguration chartConfigInstance = new ChartConfigurationManager(true).Get(webPartId);
            Providers.Base.IDataProvider Provider = ProviderManager.GetProvider(webPartId, name, string.Empty);
            // A group-by on the "(None)" column, with at least one function and no dynamic filter,
            // is answered with a fixed two-column shape. That shape is Fields as a string and
            // Values as a double, and the provider's own columns are not consulted.
            if (Provider.Configuration.GroupBy.Enabled() && Provider.Configuration.GroupBy.ColumnName == "(None)" && Provider.Configuration.GroupBy.Functions.Count > 0 && !IsDynamicFilter)
            {
                List<DataColumnDefinition> _column = new List<DataColumnDefinition>();
                _column.Add(new DataColumnDefinition("Fields", "System.String", "Fields"));
                _column.Add(new DataColumnDefinition("Values", "System.Double", "Values"));
                return JsonConvert.SerializeObject(_column);
            }
            else
            {
                // In every other case the provider computes the visible columns from the chart
                // configuration and the dynamic-filter flag.
                IList<DataColumnDefinition> dataColumns = Provider.GetColumnsToView(chartConfigInstance, IsDynamicFilter);
                // When filtering on a chart field, each column that matches a data set's column
                // name, ignoring case, takes its title from the seriesName attribute. That
                // attribute is stored in the data set's Attributes JSON. Columns with no matching
                // data set pass through unchanged.
                if (IsDynamicFilter && chartConfigInstance.DynamicFilterConfiguration.FilterType == DynamicFilterType.FilterOnChartField)
                {
                    string seriesName = string.Empty;
                    string ConditionString = string.Empty;
                    IList<DataColumnDefinition> _dataColumns = new List<DataColumnDefinition>();
                    foreach (DataColumnDefinition _item in dataColumns)
                    {
                        foreach (var item in chartConfigInstance.DataSets)
                        {
                            if (_item.ColumnName.Equals(item.ColumnName.ToString(), StringComparison.OrdinalIgnoreCase))
                            {
                                // A matching data set with empty Attributes ends the data-set scan
                                // for this column and leaves its title as it was.
                                if (string.IsNullOrEmpty(item.Attributes))
                                    break;
                                ConditionString = item.Attributes;
                                // Keys starting with an underscore are renamed to start with @,
                                // because DeserializeXmlNode turns @-prefixed properties into XML
                                // attributes. For example, {"_seriesName":"Q1"} becomes a node
                                // element with seriesName="Q1", whose attributes are then scanned.
                                ConditionString = ConditionString.Replace("{\"_", "{\"@").Replace(",\"_", ",\"@");
                                XmlDocument node1 = JsonConvert.DeserializeXmlNode(ConditionString, "node");
                                foreach (XmlAttribute attr in node1.ChildNodes[0].Attributes)
                                {
                                    // The attribute name is matched ignoring case, and the first
                                    // hit ends the attribute scan for this data set.
                                    if (attr.Name.Equals("seriesName", StringComparison.OrdinalIgnoreCase))
                                    {
                                        seriesName = attr.Value.ToString();
                                        _item.Title = seriesName;
                                        break;
                                    }
                                }
                            }
                        }
                        _dataColumns.Add(_item);
                    }
                    return JsonConvert.SerializeObject(_dataColumns); // Serialize the provider column response in JSON format
                }
                else
                {
                    return JsonConvert.SerializeObject(dataColumns);          // Serialize the provider column response in JSON format
                }
            }
        }

        /// <summary>
        /// Get filter column of available columns
        /// </summary>
        /// <returns>Weltetia JSON DVS Provider Column Response</returns>
        public string GetFilterColumnsToView(string webPartId, string name)
        {
            // Filter columns are computed by the provider with the chart configuration, separately
            // from the display columns returned by GetColumnsToView.
            Providers.Base.IDataProvider Provider = ProviderManager.GetProvider(webPartId, name, string.Empty);
            ChartConfiguration chartConfigInstance = new ChartConfigurationManager(true).Get(webPartId);
            return JsonConvert.SerializeObject(Provider.GetFilterColumnsToView(chartConfigInstance));          // Serialize the provider column response in JSON format
        }

        /// <summary>
        /// Get list of entities
        /// </summary>
        /// <param name="webPartId">WebPart Instance Id</param>
        /// <param name="name">Provider Config name</param>        
        /// <returns>Weltetia JSON DVS Provider Entity Response</returns>
        public string GetEntities(string webPartId, string name)
        {
            // The provider's entity list is serialized as returned. This and the lookups below all
            // load the provider from the saved configuration with an empty dynamic-filter
            // argument.
            Providers.Base.IDataProvider Provider = ProviderManager.GetProvider(webPartId, name, string.Empty);
            return JsonConvert.SerializeObject(Provider.GetEntities());     // Serialize the provider entities response in JSON format
        }

        /// <summary>
        /// Get list of available views
        /// </summary>
        /// <param name="webPartId">WebPart Instance Id</param>
        /// <param name="name">Provider Config name</param>        
        /// <returns>Weltetia JSON DVS Provider Entity Response</returns>
        public string GetViews(string webPartId, string name)
        {
            // Returns the views the provider reports for its current source, serialized without
            // change.
            Providers.Base.IDataProvider Provider = ProviderManager.GetProvider(webPartId, name, string.Empty);
            return JsonConvert.SerializeObject(Provider.GetViews());     // Serialize the provider entities response in JSON format
        }

        /// <summary>
        /// Gets the view query of the given view.
        /// </summary>
        /// <param name="webPartId">The _web part id.</param>
        /// <param name="name">The name.</param>
        /// <param name="viewID">The view ID.</param>
        /// <param name="listID">The list ID.</param>
        /// <returns></returns>
        public string GetViewQuery(string webPartId, string name, string viewID, string listID)
        {
            // viewID and listID are handed to the provider as plain strings; this method neither
            // parses nor checks them.
            Providers.Base.IDataProvider Provider = ProviderManager.GetProvider(webPartId, name, string.Empty);
            return JsonConvert.SerializeObject(Provider.GetViewQuery(viewID, listID));     // Serialize the provider entities response in JSON format
        }
        /// <summary>
        /// Get List of available SQL Views
        /// </summary>
        /// <param name="webPartId">WebPart Instance Id</param>
        /// <param name="name">Provider Config name</param>
        /// <returns>Weltetia JSON DVS Provider Entity Response</returns>
        public string GetSQLViews(string webPartId, string name)
        {
            // Returns the provider's SQL view list unchanged.
            Providers.Base.IDataProvider Provider = ProviderManager.GetProvider(webPartId, name, string.Empty);
            return JsonConvert.SerializeObject(Provider.GetSQLViews());     // Serialize the provider entities response in JSON format
        }

        /// <summary>
        /// Gets the folders.
        /// </summary>
        /// <param name="webPartId">The web part id.</param>
        /// <param name="name">The name.</param>
        /// <returns></returns>
        public string GetListFolders(string webPartId, string name)
        {
            // Folder data comes from the provider's GetWebFolder call. GetFolderDataPreview reads
            // the content of one chosen folder afterwards.
            Providers.Base.IDataProvider Provider = ProviderManager.GetProvider(webPartId, name, string.Empty);
            return JsonConvert.SerializeObject(Provider.GetWebFolder());     // Serialize the provider entities response in JSON format
        }


        /// <summary>
        /// Get list of available instances for the given service connection (Excel / Access / dotNet / ODBC / Database or OLE DB)
        /// </summary>
        /// <param name="webPartId">The webpart Instance Id</param>
        /// <param name="name">The provider config name</param>
        /// <returns>The instance name</returns>
        public string GetInstances(string webPartId, string name)
        {
            // The provider decides which instances exist for its connection; the list is
            // serialized as the provider returns it.
            Providers.Base.IDataProvider Provider = ProviderManager.GetProvider(webPartId, name, string.Empty);
            return JsonConvert.SerializeObject(Provider.GetInstances());     // Serialize the provider entities response in JSON format
        }

        /// <summary>
        /// Gets the names of all named ranges in the Excel File.
        /// </summary>
        /// <param name="webPartId">The webpart Instance Id</param>
        /// <param name="name">The provider config name</param>
        /// <returns>The named ranges</returns>
        public string GetNamedRanged(string webPartId, string name)
        {
            // The named-range list is taken from the provider and serialized unchanged.
            Providers.Base.IDataProvider Provider = ProviderManager.GetProvider(webPartId, name, string.Empty);
            return JsonConvert.SerializeObject(Provider.GetNamedRanged());     // Serialize the provider entities response in JSON format
        }

        /// <summary>
        /// Gets the list of webparts.
        /// </summary>
        /// <param name="webPartId">The webpart Instance Id.</param>
        /// <param name="name">The name.</param>
        /// <param name="url">The URL.</param>
        /// <returns></returns>
        public string GetProviderWebParts(string webPartId, string name, string url)
        {
            // The URL goes to the provider untouched, and its list of web parts is serialized as
            // the reply.
            Providers.Base.IDataProvider Provider = ProviderManager.GetProvider(webPartId, name, string.Empty);
            return JsonConvert.SerializeObject(Provider.GetProviderWebParts(url));     // Serialize the provider entities response in JSON format
        }

        /// <summary>
        /// Gets the default data range of an Excel file.
        /// </summary>
        /// <param name="webPartId">The webpart Instance Id.</param>
        /// <param name="name">The name.</param>
        /// <param name="workSheetName">Name of the work sheet.</param>
        /// <returns></returns>
        public string GetDefaultExcelRange(string webPartId, string name, string workSheetName)
        {
            // The worksheet name is passed through, and the range the provider computes for it is
            // returned as JSON.
            Providers.Base.IDataProvider Provider = ProviderManager.GetProvider(webPartId, name, string.Empty);
            return JsonConvert.SerializeObject(Provider.GetDefaultExcelRange(workSheetName));     // Serialize the provider entities response in JSON format
        }

        /// <summary>
        /// Gets the server debug information.
        /// </summary>
        /// <param name="webPartId">The webpart Instance Id.</param>
        /// <param name="siteUrl">The site URL.</param>
        /// <returns></returns>
        public string GetDebugInformation(string webPartId, string siteUrl)
        {
            // The debug details are gathered by DebugInformationHelper for the given web part and
            // site URL.
            return JsonConvert.SerializeObject(DebugInformationHelper.GetServerDebugInformation(webPartId, siteUrl));
        }

        /// <summary>
        /// Gets the server debug information without a site URL.
        /// </summary>
        /// <param name="webPartId">The webpart Instance Id.</param>
        /// <returns></returns>
        public string GetDebugInformationSim(string webPartId)
        {
            // Uses the same helper as GetDebugInformation, called with an empty site URL.
            return JsonConvert.SerializeObject(DebugInformationHelper.GetServerDebugInformation(webPartId, string.Empty));
        }

        #endregion

        #region Chart Service Methods

        /// <summary>
        /// Set chart provider name
        /// </summary>
        /// <param name="webPartId">WebPart Instance ID</param>
        /// <param name="providerName">Provider Configuration Name</param>
        /// <returns>Weltetia JSON Data Chart Response</returns>
        public string SetChartProvider(string webPartId, string providerName)
        {
            // Creates the chart configuration when none is stored, from the web part id and two
            // nulls. It then records the provider name and saves. Calling it twice with the same
            // name re-saves the same value.
            var chartConfigurationManager = new ChartConfigurationManager(true);
            var existingChartConfiguration = chartConfigurationManager.Get(webPartId);

            if (existingChartConfiguration == null)
                existingChartConfiguration = new ChartConfiguration(webPartId, null, null);

            existingChartConfiguration.ProviderName = providerName;
            chartConfigurationManager.Save(existingChartConfiguration);
            return JsonConvert.SerializeObject(new ProviderResponse.InfoResponse());
        }

        /// <summary>
        /// Save chart configuration
        /// </summary>
        /// <param name="configuration">Weltetia chart configuration in JSON format</param>
        /// <returns>Weltetia code validation response</returns>
        public string SaveChartConfiguration(string configuration)
        {
            // The posted JSON is saved right after deserialization. Unlike
            // SaveProviderConfiguration, no group-by check runs first.
            var chartconfiguration = JsonConvert.DeserializeObject<ChartConfiguration>(configuration);  // Deserialize Weltetia chart configuration
            var chartConfigurationManager = new ChartConfigurationManager(true);
            chartConfigurationManager.Save(chartconfiguration);

            return JsonConvert.SerializeObject(new ProviderResponse.InfoResponse());              // Serialize the chart config response in JSON format
        }

        /// <summary>
        /// Get chart configuration
        /// </summary>
        /// <param name="webPartId">WebPart Instance Id</param>
        /// <returns>Weltetia JSON Data Chart Response</returns>
        public string GetChartConfiguration(string webPartId)
        {
            // Get is called here with a second argument of true, while most other methods use the
            // one-argument form.
            var chartConfigurationManager = new ChartConfigurationManager(true);
            var ChartConfiguration = chartConfigurationManager.Get(webPartId, true);
            // On first use no configuration is stored. SetChartProvider then creates one whose
            // provider name is the web part id itself, and the configuration is read again, giving
            // the provider lookup below something to work from.
            if (ChartConfiguration == null)
            {
                SetChartProvider(webPartId, webPartId);
                ChartConfiguration = chartConfigurationManager.Get(webPartId, true);
            }
            Providers.Base.IDataProvider Provider = ProviderManager.GetProvider(ChartConfiguration.WebPartId, ChartConfiguration.ProviderName, string.Empty);
            // The display-name conversion changes the object that is returned. This method makes
            // no Save call after it, unlike GetProviderConfiguration.
            ChartBuilder.ChangeTitleToDisplayName(Provider, ref ChartConfiguration);
            return JsonConvert.SerializeObject(ChartConfiguration);    // Serialize the chart configuration response in JSON format
        }

        /// <summary>
        /// Get list of available aggregate functions
        /// </summary>
        /// <returns>Weltetia JSON DVS Provider Column Response</returns>
        public string GetAggregateFunctions()
        {
            // Pairs each aggregate function with a short name. The five entries fix both the list
            // and the order in which the client receives them.
            var result = new List<AggregateFunctionResponse>
                          {
                              new AggregateFunctionResponse(AggregateFunction.Average,"avg"),
                              new AggregateFunctionResponse(AggregateFunction.Count,"count"),    
                              new AggregateFunctionResponse(AggregateFunction.Max,"max"),
                              new AggregateFunctionResponse(AggregateFunction.Min,"min"),
                              new AggregateFunctionResponse(AggregateFunction.Sum,"sum")                              
                          };
            return JsonConvert.SerializeObject(result);          // Serialize the operations enum response in JSON format
        }

        /// <summary>
        /// Gets the chart XML.
        /// </summary>
        /// <param name="webPartId">WebPart Instance Id</param>
        /// <returns>Weltetia JSON Data Chart Response</returns>
        public string GetChartXml(string webPartId, string IsDynamicFilter, string consumedConnection, string RootChartId, string collabFilter, string consumedQuery)
        {
            // The chart XML is built from the stored configuration. Passing false as GetXml's
            // second argument sets this call apart from the two preview methods, which pass true.
            // The remaining strings go through unparsed.
            var chartConfigurationManager = new ChartConfigurationManager(true);
            var chartConfiguration = chartConfigurationManager.Get(webPartId);
            return ChartBuilder.GetXml(chartConfiguration, false, IsDynamicFilter, consumedConnection, RootChartId, collabFilter, consumedQuery);
        }

        /// <summary>
         /// Gets the chart XML.
         /// </summary>
         /// <param name="chartConfiguration">The ChartConfig Json.</param>
         /// <returns>Weltetia JSON Data Chart Response</returns>
        public string GetChartXmlPreview(string chartConfiguration, string IsDynamicFilter)
        {
            // The preview is built from the configuration JSON passed in, not from the stored
            // configuration, so it reflects values that have not been saved.
            ChartConfiguration _chartConfig = JsonConvert.DeserializeObject<ChartConfiguration>(chartConfiguration);
            // Clearing DrillDown.GroupBy means GetXml builds the preview with no drill-down
            // group-by. DrillDown must be present in the posted JSON for this assignment to
            // succeed.
            _chartConfig.DrillDown.GroupBy = null;
            return ChartBuilder.GetXml(_chartConfig, true, IsDynamicFilter, string.Empty, string.Empty);
        }

        /// <summary>
        /// Gets the chart XML.
        /// </summary>
        /// <param name="chartConfiguration">The ChartConfig Json.</param>
        /// <returns>Weltetia JSON Data Chart Response</returns>
        public string GetChartXmlPreviewForDynamicFilter(string chartConfiguration, string consumedConnection)
        {
            ChartConfiguration _chartConfig = JsonConvert.DeserializeObject<ChartConfiguration>(chartConfiguration);
            _chartConfig.DrillDown.GroupBy = null;
            // The dynamic-filter flag is fixed to "true" and the root chart id is empty. The last
            // two arguments are passed as null, where GetChartXml forwards caller values.
            return ChartBuilder.GetXml(_chartConfig, true, "true", consumedConnection, string.Empty, null, null);
        }
        #endregion
        #region Serializing Methods

        /// <summary>
        /// Gets a list filter operaiton type and name
        /// </summary>
        /// <returns>Weltetia JSON DVS Provider Column Response</returns>
        public string GetFilterOperations()
        {
            // The seven entries fix which filter operations the client is offered, and in what
            // order. Each pairs an operation type with its displayed symbol or word.
            var result = new List<FilterOperationResponse>
                          {
                              new FilterOperationResponse(OperationType.Equal,"="),
                              new FilterOperationResponse(OperationType.NotEqual,"!="),
                              new FilterOperationResponse(OperationType.Greater,">"),
                              new FilterOperationResponse(OperationType.GreaterEqual,">="),
                              new FilterOperationResponse(OperationType.Less,"<"),
                              new FilterOperationResponse(OperationType.LessEqual,"<="),
                              new FilterOperationResponse(OperationType.Contains,"contains")
                          };
            return JsonConvert.SerializeObject(result);          // Serialize the operations enum response in JSON format
        }

        /// <summary>
        /// Operations which can be performed on a filter of a data set.
        /// </summary>        
        public class FilterOperationResponse
        {
            /// <summary>
            /// Gets the name.
            /// </summary>        
            public string Name { get; protected set; }
            /// <summary>
            /// Gets the type.
            /// </summary>        
            public OperationType Type { get; protected set; }

            /// <summary>
            /// Initializes a new instance of the <see cref="FilterOperationResponse"/> class.
            /// </summary>
            /// <param name="type">The type.</param>
            /// <param name="name">The name.</param>
            public FilterOperationResponse(OperationType type, string name)
            {
                // The setters are protected, so values are fixed once the constructor runs.
                // Json.NET still reads both properties when the list is serialized.
                Name = name;
                Type = type;
            }
        }
        /// <summary>
        /// List of functions that can be apply on a group by 
        /// </summary>
        public class AggregateFunctionResponse
        {
            /// <summary>
            /// Gets the name of the aggregate function..
            /// </summary>            
            public string Name { get; protected set; }
            /// <summary>
            /// Gets or sets the type of the aggregate function.
            /// </summary>            
            public AggregateFunction Type { get; protected set; }

            /// <summary>
            /// Initializes a new instance of the <see cref="AggregateFunctionResponse"/> class.
            /// </summary>
            /// <param name="type">The type.</param>
            /// <param name="name">The name.</param>
            public AggregateFunctionResponse(AggregateFunction type, string name)
            {
                // This has the same shape as FilterOperationResponse: a short name plus an enum
                // value, both set once here.
                Name = name;
                Type = type;
            }
        }
        #endregion

        #region Cross Webpart Exporter
        /// <summary>
        /// Gets the available export charts.
        /// </summary>
        /// <returns></returns>
        public string GetAvailableExportCharts(string webPartId, string excludeSelf)
        {
            // The limited web part manager opens the hosting page by its relative URL in shared
            // personalization scope. The list therefore reflects the shared page, not a user's
            // personalized view.
            var Manager = SPContext.Current.Web.GetLimitedWebPartManager(URLHelper.GetRelativeURL(WebPartPropertyManager.GetWebPartPageURL()), PersonalizationScope.Shared);
            var chartManager = new ExportChartsManager(true);
            IList<AvailableExportCharts> getChartList = chartManager.GetAvailableExportCharts(Manager);
            // With excludeSelf equal to "true" in any casing and a web part id supplied, the
            // calling web part is removed from the list. For example, excludeSelf "TRUE" with id
            // abc drops the entry whose WebPartId is abc.
            if (!string.IsNullOrEmpty(excludeSelf) && !string.IsNullOrEmpty(webPartId) && excludeSelf.Equals("true", StringComparison.InvariantCultureIgnoreCase))
            {
                // The id match here uses the default ordinal, case-sensitive string comparison.
                getChartList = getChartList.Cast<AvailableExportCharts>().Where(i => !i.WebPartId.Equals(webPartId)).ToList();
            }
            // The manager is disposed explicitly after use; the other page-level methods wrap
            // theirs in a using block.
            Manager.Dispose();
            return JsonConvert.SerializeObject(getChartList);
        }

        /// <summary>
        /// Exports the charts.
        /// </summary>
        /// <returns></returns>
        public string ExportCharts(string exportedList, string IsDynamicFilter)
        {
            var XmlSettings = new XmlWriterSettings() { Indent = true, Encoding = Encoding.UTF8 };

            var SB = new StringBuilder();
            IList<AvailableExportCharts> items = JsonConvert.DeserializeObject<IList<AvailableExportCharts>>(exportedList);
            IList<AvailableExportCharts> getChartList = new List<AvailableExportCharts>();
            // Only entries flagged Enabled are exported. If none are, the page is never opened and
            // the reply is the bare <CCSP></CCSP> wrapper.
            foreach (var item in items)
            {
                if (item.Enabled)
                {
                    getChartList.Add(item);
                }
            }
            if (getChartList.Count > 0)
            {
                using (var Manager = SPContext.Current.Web.GetLimitedWebPartManager(URLHelper.GetRelativeURL(WebPartPropertyManager.GetWebPartPageURL()), PersonalizationScope.Shared))
                {
                    Manager.WebParts.OfType<WebPart>().ToList().ForEach(item =>
                     {
                         // A part is exported when its runtime type name equals the chart web
                         // part's full type name and its ID appears among the enabled entries.
                         // Every other web part on the page is skipped.
                         if (item.GetType().ToString().Equals("Weltetia.Charts.WeltetiaChartWebPart") && getChartList.Where(i => i.WebPartId.Equals(item.ID)).ToList().Count() > 0)
                         {
                             // Each exported part's XML is appended on its own line. A part whose
                             // export fails adds an empty line, because GetWebpartVerbs returns an
                             // empty string on error.
                             SB.AppendLine(GetWebpartVerbs(Manager, item, XmlSettings));
                         }
                     });
                }
            }
            // Everything is wrapped in a single CCSP root element. ParseExportedCharts and
            // ImportChart later query that root with /CCSP/webParts.
            return "<CCSP>" + SB.ToString() + "</CCSP>";
        }

        /// <summary>
        /// Gets the webpart filters.
        /// </summary>
        /// <param name="manager">The manager.</param>
        /// <param name="wp">The wp.</param>
        /// <param name="XmlSetting">The XML setting.</param>
        /// <returns></returns>
        private string GetWebpartVerbs(SPLimitedWebPartManager manager, WebPart wp, XmlWriterSettings XmlSetting)
        {
            var result = string.Empty;
            try
            {
                // A part whose export mode is None is switched to All before ExportWebPart runs.
                // This changes the part object in memory, and no SaveChanges call follows.
                if (wp.ExportMode == WebPartExportMode.None) wp.ExportMode = WebPartExportMode.All;

                using (var memoryStream = new MemoryStream())
                {
                    using (var xmltw = new XmlTextWriter(memoryStream, Encoding.UTF8))
                    {
                        manager.ExportWebPart(wp, xmltw);
                        // The writer is flushed and the stream rewound to position 0 before
                        // reading. Without the rewind the reader would start at the end and read
                        // nothing.
                        xmltw.Flush();
                        memoryStream.Flush();

                        xmltw.Formatting = System.Xml.Formatting.Indented;
                        memoryStream.Position = 0;
                        using (var sr = new StreamReader(memoryStream))
                        {
                            var sWhole = sr.ReadToEnd();
                            sr.Close();
                            // Only non-empty export text goes to AttachGuid; otherwise the result
                            // stays an empty string.
                            if (!string.IsNullOrEmpty(sWhole))
                                result = AttachGuid(sWhole, wp.ID);
                        }
                        memoryStream.Close();
                    }
                }
            }
            catch
            {
            }
            // An exception anywhere in the export, including one from AttachGuid, is swallowed and
            // yields an empty string, so one failing part does not stop ExportCharts from
            // exporting the rest.
            return result;
        }

        /// <summary>
        /// Assign a new unique GUID id to exported webpart (including Chart ID, Provider Name, and Params).
        /// the replacement will be performed by webpart later
        /// </summary>
        /// <param name="xml"></param>
        /// <returns></returns>
        private string AttachGuid(string xml, string WebPartId)
        {
            // Rewrites one exported part. Its webParts element receives a fresh id attribute. Its
            // WP_ChartConfiguration and WP_ProviderConfiguration property values are replaced with
            // the configurations currently stored for that web part.
            var WebpartsXML = LoadWebpartsXML(xml);
            var webparts = WebpartsXML.GetElementsByTagName("webParts");
            if (webparts != null && webparts.Count >= 1)
            {
                // The id is a new random GUID for each export, so exporting the same chart twice
                // produces two different ids. ParseExportedCharts lists parts by this id, and
                // ImportChart matches on it.
                var NewID = WebpartsXML.CreateNode(XmlNodeType.Attribute, "id", string.Empty);
                NewID.Value = Guid.NewGuid().ToString();
                webparts[0].Attributes.SetNamedItem(NewID);
            }
            var chartConfigurationManager = new ChartConfigurationManager(true);
            ChartConfiguration chartConfigInstance = chartConfigurationManager.Get(WebPartId);
            // The provider is resolved through the chart configuration's provider name, so the
            // exported provider settings are the ones the chart itself uses.
            Providers.Base.IDataProvider Provider = ProviderManager.GetProvider(chartConfigInstance.WebPartId, chartConfigInstance.ProviderName, string.Empty);
            ProviderConfiguration ProviderConfigInstance = Provider.Configuration;

            // Property elements are matched on an exact name attribute. Properties with other
            // names keep the values the export produced.
            foreach (XmlElement xnl in WebpartsXML.DocumentElement.GetElementsByTagName("property"))
            {
                if (xnl.GetAttribute("name").Equals("WP_ChartConfiguration"))
                {
                    // The stored chart configuration replaces whatever value the export wrote for
                    // this property.
                    xnl.InnerText = JsonConvert.SerializeObject(chartConfigInstance);
                }
                else if (xnl.GetAttribute("name").Equals("WP_ProviderConfiguration"))
                {
                    // Encrypt confidential data
                    ProviderConfigInstance.Connection = Weltetia.Charts.DAL.Helpers.EncryptionHelper.Encrypt(ProviderConfigInstance.Connection, false);
                    // Password, login and domain follow the same encryption call with false as its
                    // second argument. All four fields are set on the object
                    // Provider.Configuration returned, and that object is serialized below.
                    ProviderConfigInstance.Password = Weltetia.Charts.DAL.Helpers.EncryptionHelper.Encrypt(ProviderConfigInstance.Password, false);
                    ProviderConfigInstance.Login = Weltetia.Charts.DAL.Helpers.EncryptionHelper.Encrypt(ProviderConfigInstance.Login, false);
                    ProviderConfigInstance.Domain = Weltetia.Charts.DAL.Helpers.EncryptionHelper.Encrypt(ProviderConfigInstance.Domain, false);

                    xnl.InnerText = JsonConvert.SerializeObject(ProviderConfigInstance);
                }
            }
            // The whole rewritten document is returned as text, which ExportCharts appends inside
            // its CCSP wrapper.
            return WebpartsXML.OuterXml;
        }

        /// <summary>
        /// Parses the exported charts from XML files.
        /// </summary>
        /// <returns></returns>
        public string ParseExportedCharts(Stream stream, string webPartId)
        {
            // Reads an uploaded export file and checks that each webParts node can be imported as
            // a web part on the current page. The whole file is cached under the web part id for
            // ImportChart. Any thrown error, including the explicit FormatExceptions, becomes a
            // JSON object with success false and the exception message.
            try
            {
                var sWhole = string.Empty;
                IList<AvailableExportCharts> result = new List<AvailableExportCharts>();
                if (stream != null)
                {
                    // The stream is read as UTF-8. Disposing the reader also closes the stream
                    // passed in.
                    using (var sr = new StreamReader(stream, Encoding.UTF8))
                    {
                        sWhole = sr.ReadToEnd();
                    }
                }
                else
                {
                    throw new FormatException(ChartsLocalizationHelper.Settings.GetLocalizedCommonString("Exception_InvalidUploadFile"));
                }
                if (string.IsNullOrEmpty(sWhole))
                {
                    throw new FormatException(ChartsLocalizationHelper.Settings.GetLocalizedString("Exception_NoChartSettingFound"));
                }
                // LoadWebpartsXML returns null instead of throwing on malformed XML, so this null
                // check is what turns bad input into the invalid-upload message.
                var WebpartsXML = LoadWebpartsXML(sWhole);
                if (WebpartsXML == null)
                {
                    throw new FormatException(ChartsLocalizationHelper.Settings.GetLocalizedCommonString("Exception_InvalidUploadFile"));
                }
                // The absolute path /CCSP/webParts requires the CCSP root that ExportCharts
                // writes. A file with any other root yields no nodes and ends in the Invalid xml
                // reply.
                var nodes = WebpartsXML.DocumentElement.SelectNodes("/CCSP/webParts");
                using (var Manager = SPContext.Current.Web.GetLimitedWebPartManager(URLHelper.GetRelativeURL(WebPartPropertyManager.GetWebPartPageURL()), PersonalizationScope.Shared))
                {
                    foreach (XmlNode partnode in nodes)
                    {

                        var errorMessage = string.Empty;
                        System.Xml.XmlTextReader nodereader = new XmlTextReader(new StringReader(partnode.OuterXml));
                        // ImportWebPart serves only as a validity check and a source for the
                        // title. The imported part is disposed afterwards, and nothing is added to
                        // the page here.
                        WebPart portalWebPart = Manager.ImportWebPart(nodereader, out errorMessage);
                        if (portalWebPart != null)
                        {
                            #region create record for the export chart book
                            // A node without attributes or without an id attribute is skipped
                            // silently. Reading a missing id throws inside the empty catch, which
                            // leaves webpartid empty.
                            if (partnode.Attributes.Count > 0)
                            {
                                var webpartid = string.Empty;
                                try
                                {
                                    webpartid = partnode.Attributes["id"].Value;
                                }
                                catch { }
                                if (!string.IsNullOrEmpty(webpartid))
                                {
                                    // Each valid chart is listed by the id AttachGuid added, the
                                    // imported part's display title, and true.
                                    result.Add(new AvailableExportCharts(webpartid, portalWebPart.DisplayTitle, true));
                                }
                            }
                            #endregion
                            portalWebPart.Dispose();
                        }
                    }
                }

                if (result.Count > 0)
                {
                    // Any earlier upload for this web part is removed first, then the full file
                    // text is stored. ImportChart with mSwitchTo "1" reads it back through
                    // GenerateKey with the web part id passed twice, the same pair used here.
                    var CacheID = CacheManager.GenerateKey(webPartId, webPartId);
                    CacheManager.Current.RemoveFromCache(CacheID);
                    CacheManager.Current.AddToCache(webPartId, webPartId, sWhole);

                    // The chart list is serialized first and then embedded as a string in data.
                    // The client therefore receives JSON text inside JSON and must parse data a
                    // second time.
                    var availableExportCharts = JsonConvert.SerializeObject(result);
                    return JsonConvert.SerializeObject(new { success = true, ErrorMessage = "", data = availableExportCharts });
                }
                // When no node yields an importable chart with an id, the reply is this fixed
                // text, written with single quotes rather than built by Json.NET.
                return "{'success':false, 'ErrorMessage':'Invalid xml.'}";
            }
            catch (Exception ex)
            {
                return JsonConvert.SerializeObject(new { success = false, ErrorMessage = ex.Message });
            }
        }

        /// <summary>
        /// Parses XML text into a document, dropping whitespace-only nodes, ignoring any DTD and
        /// giving neither reader nor document a resolver, so no external resources are fetched
        /// while loading. Any load error is swallowed and null is returned. ParseExportedCharts
        /// tests for that null.
        /// </summary>
        private XmlDocument LoadWebpartsXML(string sInputXml)
        {
            try
            {
                var stringRdr = new XmlTextReader(new StringReader(sInputXml));
                stringRdr.WhitespaceHandling = WhitespaceHandling.None;
                stringRdr.DtdProcessing = DtdProcessing.Ignore;
                stringRdr.XmlResolver = null;
                var xmlDoc = new XmlDocument();
                xmlDoc.XmlResolver = null;
                xmlDoc.Load(stringRdr);
                stringRdr.Close();
                return xmlDoc;
            }
            catch
            {
            }
            // This line is reached only when loading threw an exception.
            return null;

        }
        /// <summary>
        /// Deletes the exported charts.
        /// </summary>
        /// <param name="exportedList">The exported list.</param>
        /// <returns></returns>
        public string DeleteExportedCharts(string exportedList)
        {
            SPWeb spweb = null;
            SPSite spsite = null;
            Guid siteID = SPContext.Current.Site.ID;

            // The site and its root web are opened inside RunWithElevatedPrivileges from the site
            // id, so the list deletions run under the elevated identity rather than with the
            // rights of the current context's objects.
            SPSecurity.RunWithElevatedPrivileges(delegate()
            {
                spsite = new SPSite(siteID);
                spweb = spsite.OpenWeb(spsite.RootWeb.ID);
            });

            try
            {
                IList<AvailableExportCharts> items = JsonConvert.DeserializeObject<IList<AvailableExportCharts>>(exportedList);
                var chartManager = new ExportChartsManager(true);
                // All stored export records are loaded once and then matched by web part id
                // against each enabled entry in the request.
                var allExportCharts = chartManager.GetItemsFieldCollection();

                foreach (var item in items)
                {
                    if (item.Enabled)
                    {
                        foreach (var delitem in allExportCharts)
                        {
                            // For the first matching record, the part's provider and chart
                            // configuration rows are deleted first. Its filter-operation, data-set
                            // and aggregate-case rows follow, found through the Title field by
                            // lookup value. The exported-chart record itself goes last. The break
                            // then moves on to the next requested entry.
                            if (delitem.WebPartId == item.WebPartId)
                            {
                                DeleteListItem(spweb, "WeltetiaCharts_ProviderConfiguration", "WebPartId", delitem.WebPartId);
                                DeleteListItem(spweb, "WeltetiaCharts_ChartConfiguration", "WebPartId", delitem.WebPartId);

                                foreach (var opdel in delitem.OperationData)
                                {
                                    DeleteListItem(spweb, "WeltetiaCharts_FilterOperation", "Title", opdel.LookupValue);
                                }
                                foreach (var opdel in delitem.DataSetData)
                                {
                                    DeleteListItem(spweb, "WeltetiaCharts_DataSet", "Title", opdel.LookupValue);
                                }
                                foreach (var opdel in delitem.AggregateCaseData)
                                {
                                    DeleteListItem(spweb, "WeltetiaCharts_AggregateCase", "Title", opdel.LookupValue);
                                }
                                // The exported-charts list is queried on a field named WebPart ID,
                                // with a space, unlike the WebPartId field used for the two
                                // configuration lists.
                                DeleteListItem(spweb, "WeltetiaCharts_ExportedCharts", "WebPart ID", delitem.WebPartId);
                                break;
                            }
                        }
                    }
                }

                return JsonConvert.SerializeObject(new ProviderResponse.InfoResponse());
            }
            catch (Exception ex)
            {
                // The error reply is a JSON-like object literal serialized as a string, so the
                // client receives a quoted string, not an object.
                return JsonConvert.SerializeObject("{success: \"false\", msg: \"" + ex.Message + "\"}");
            }
            finally
            {
                // The elevated web and site are disposed here on each path because they were
                // created with new SPSite rather than taken from SPContext.
                spweb.Dispose();
                spsite.Dispose();
                spweb = null;
                spsite = null;
            }
        }

        /// <summary>
        /// Deletes the list item.
        /// </summary>
        /// <param name="web">The web.</param>
        /// <param name="listTitle">The list title.</param>
        /// <param name="fieldName">Name of the field.</param>
        /// <param name="fieldValue">The field value.</param>
        private void DeleteListItem(SPWeb web, string listTitle, string fieldName, string fieldValue)
        {
            // Builds a CAML Where clause with one Eq comparison of the named field to the given
            // value. It hands that query to ListHelper.DeleteItems for the list with the given
            // title.
            var getItems = new SPQuery();
            getItems.Query = CAML.Where(CAML.Eq(CAML.FieldRef(fieldName), CAML.Value(fieldValue)));

            ListHelper.DeleteItems(web, listTitle, getItems);
        }

        /// <summary>
        /// Gets the exported charts.
        /// </summary>
        /// <returns></returns>
        public string GetExportedCharts()
        {
            // Serializes the stored export records as they come from the manager.
            var chartManager = new ExportChartsManager(true);
            return JsonConvert.SerializeObject(chartManager.GetItems());
        }

        /// <summary>
        /// Imports the chart.
        /// </summary>
        /// <param name="webPartId">The web part id.</param>
        /// <param name="exportedWebPartId">The exported web part id.</param>
        /// <param name="exportedTitle">The exported title.</param>
        /// <param name="chartPanel">The chart panel.</param>
        /// <param name="mSwitchTo">The m switch to.</param>
        /// <returns></returns>
        public string ImportChart(string webPartId, string exportedWebPartId, string exportedTitle, string chartPanel, string mSwitchTo)
        {
            // Copies chart and provider settings onto the destination chart web part and saves it.
            // The settings come from the cached upload when mSwitchTo is "1", or otherwise from
            // another chart web part on the same page. Either way, the source id in the settings
            // is rewritten to the destination id first.
            using (var Manager = SPContext.Current.Web.GetLimitedWebPartManager(URLHelper.GetRelativeURL(WebPartPropertyManager.GetWebPartPageURL()), PersonalizationScope.Shared))
            {
                // check exported and current webparts
                WebPart src = null, dest = null;
                // One pass over the page picks both parts among chart web parts. The part whose ID
                // equals webPartId becomes the destination, and the one equal to exportedWebPartId
                // the source. If both ids are the same, the part is only ever the destination.
                Manager.WebParts.OfType<WebPart>().ToList().ForEach(item =>
                 {
                     if (item.GetType().ToString().Equals("Weltetia.Charts.WeltetiaChartWebPart"))
                     {
                         if (item.ID.Equals(webPartId))
                             dest = item;
                         else if (item.ID.Equals(exportedWebPartId))
                             src = item;
                     }
                 });
                string ChartConfiguration = null;
                string ProviderConfiguration = null;
                int iBreakCounter = 0;
                // mSwitchTo "1" takes the source from the cached upload of ParseExportedCharts.
                // Any other value reads the source part's properties on this page.
                if (mSwitchTo.ToString().Equals("1"))
                {
                    var CacheID = CacheManager.GenerateKey(webPartId, webPartId);
                    // If the cache holds no entry for this web part, both configurations stay
                    // null. The method then returns success without changing anything.
                    if (CacheManager.Current.Contains(CacheID))
                    {
                        var chartXML = CacheManager.Current.Get<string>(CacheID);
                        if (!string.IsNullOrEmpty(chartXML))
                        {
                            var nodes = LoadWebpartsXML(chartXML).DocumentElement.SelectNodes("/CCSP/webParts");
                            foreach (XmlNode node in nodes)
                            {
                                if (node.Attributes.Count > 0)
                                {
                                    var webpartid = string.Empty;
                                    try
                                    {
                                        webpartid = node.Attributes["id"].Value;
                                    }
                                    catch { }
                                    // The node is chosen by the id attribute AttachGuid wrote,
                                    // which is the id ParseExportedCharts listed for the client.
                                    if (!string.IsNullOrEmpty(webpartid) && webpartid.Equals(exportedWebPartId))
                                    {
                                        // The node is re-parsed on its own so the property search
                                        // stays within this one web part. iBreakCounter ends the
                                        // scan after two matched properties, and the outer break
                                        // stops at the first matching node.
                                        foreach (XmlElement xnl in LoadWebpartsXML(node.OuterXml).DocumentElement.GetElementsByTagName("property"))
                                        {
                                            if (xnl.GetAttribute("name").Equals("WP_ChartConfiguration"))
                                            {
                                                ChartConfiguration = xnl.InnerText;
                                                iBreakCounter++;
                                            }
                                            else if (xnl.GetAttribute("name").Equals("WP_ProviderConfiguration"))
                                            {
                                                ProviderConfiguration = xnl.InnerText;
                                                iBreakCounter++;
                                            }
                                            if (iBreakCounter == 2)
                                                break;
                                        }
                                        break;
                                    }
                                }
                            }
                        }
                    }

                }
                else
                {
                    // Without a source part both values are empty strings. The replacement and the
                    // save below are then skipped.
                    ChartConfiguration = (src != null) ? GetPropValue(src, "WP_ChartConfiguration") as string : string.Empty;
                    ProviderConfiguration = (src != null) ? GetPropValue(src, "WP_ProviderConfiguration") as string : string.Empty;
                }
                //replace id with new webpartin into ChartConfiguration and ProviderConfiguration
                if (!string.IsNullOrEmpty(ChartConfiguration)) ChartConfiguration = ChartConfiguration.FastReplace(exportedWebPartId, webPartId, StringComparison.InvariantCultureIgnoreCase);
                // FastReplace runs on the raw JSON text, not on parsed fields, and is called with
                // InvariantCultureIgnoreCase, so a source id differing only in letter case is
                // still matched.
                if (!string.IsNullOrEmpty(ProviderConfiguration)) ProviderConfiguration = ProviderConfiguration.FastReplace(exportedWebPartId, webPartId, StringComparison.InvariantCultureIgnoreCase);
                // The destination is saved only when it was found and both configurations are
                // non-empty. In every case the method replies with the plain success response.
                if (dest != null && !string.IsNullOrEmpty(ChartConfiguration) && !string.IsNullOrEmpty(ProviderConfiguration))
                {
                    // The properties are set through reflection because dest is typed as the base
                    // WebPart class. The chart web part type is recognized here only by its name
                    // string.
                    SetPropValue(dest, "WP_ChartConfiguration", ChartConfiguration);
                    SetPropValue(dest, "WP_ProviderConfiguration", ProviderConfiguration);
                    Manager.SaveChanges(dest);
                }
            }
            return JsonConvert.SerializeObject(new ProviderResponse.InfoResponse());
        }

        /// <summary>
        /// Gets the prop value.
        /// </summary>
        /// <param name="src">The source.</param>
        /// <param name="propName">Name of the prop.</param>
        /// <returns></returns>
        public object GetPropValue(object src, string propName)
        {
            // Looks up a public instance property by exact name on the runtime type. When no such
            // property exists, GetProperty returns null and the chained call throws
            // NullReferenceException.
            return src.GetType().GetProperty(propName).GetValue(src, null);
        }

        /// <summary>
        /// Sets the prop value.
        /// </summary>
        /// <param name="src">The source.</param>
        /// <param name="propName">Name of the prop.</param>
        /// <param name="propvalue">The propvalue.</param>
        public void SetPropValue(object src, string propName, object propvalue)
        {
            // Uses the same lookup as GetPropValue. The value must be assignable to the property's
            // type, or SetValue throws.
            src.GetType().GetProperty(propName).SetValue(src, propvalue, null);
        }

        /// <summary>
        /// Gets the element value.
        /// </summary>
        /// <param name="JsonStr">The json STR.</param>
        /// <param name="ElementName">Name of the element.</param>
        /// <returns></returns>
        private string GetElementValue(string JsonStr, string ElementName)
        {
            // Returns an empty string for empty arguments, or when no property of the top-level
            // chart object has exactly that name. For {"chart":{"caption":"Sales"}} and caption,
            // the result is Sales without quotes.
            if (string.IsNullOrEmpty(ElementName) || string.IsNullOrEmpty(JsonStr)) return "";
            JObject jObj = JObject.Parse(JsonStr);
            string _val = "";
            foreach (JToken prop in jObj["chart"])
            {
                JProperty tmp = (JProperty)(prop);
                if (tmp.Name.Equals(ElementName))
                {
                    _val = tmp.Value.ToString();
                    break;
                }
            }
            return _val;
        }
        /// <summary>
        /// Replaces the json element value.
        /// </summary>
        /// <param name="JsonStr">The json STR.</param>
        /// <param name="SourceElement">The source element.</param>
        /// <param name="NewValue">The new value.</param>
        /// <returns></returns>
        private string ReplaceJsonElementValue(string JsonStr, string SourceElement, string NewValue)
        {
            JObject jObj = JObject.Parse(JsonStr);
            int tmpValue;
            bool isInteger = false;
            // A new value that parses as an int is stored as a JSON number, and anything else as a
            // string. "12" therefore becomes 12, while "12.5" stays the string "12.5".
            isInteger = int.TryParse(NewValue, out tmpValue);

            foreach (JToken prop in jObj["chart"])
            {
                JProperty tmp = (JProperty)(prop);
                if (tmp.Name.Equals(SourceElement))
                {
                    if (isInteger)
                    {
                        tmp.Value = tmpValue;
                    }
                    else
                    {
                        tmp.Value = NewValue;
                    }
                    break;
                }
            }
            // The whole object is serialized again, so Json.NET's output formatting replaces the
            // layout of the original text.
            return JsonConvert.SerializeObject(jObj);
        }

        #endregion
        /// <summary>
        /// Gets the drill down chart XML.
        /// </summary>
        /// <param name="webPartId">WebPart Instance Id</param>
        /// <param name="parentChartId">The parent chart id.</param>
        /// <param name="rootChartId">The root chart id.</param>
        /// <param name="drillLevel">The drill level.</param>
        /// <param name="series">The series.</param>
        /// <param name="filterString">The filter string.</param>
        /// <param name="isGetDrillDownGrouping">Specifies if drilldown grouping should also be obtained.</param>
        /// <returns></returns>        
        public string GetDrillDownChartXml(string webPartId, string parentChartId, string rootChartId, string drillLevel, string series, string filterString, string isGetDrillDownGrouping, string IsDynamicFilter, string ConsumedConnection, string PageUrl, string datalabelColumn, string datalabelClickedUpon)
        {
            // A pure pass-through: every argument reaches DrillDownHelper unchanged and in the
            // same order.
            return DrillDownHelper.GetDrillDownChartXml(webPartId, parentChartId, rootChartId, drillLevel, series, filterString, isGetDrillDownGrouping, IsDynamicFilter, ConsumedConnection, PageUrl, datalabelColumn, datalabelClickedUpon);
        }
        /// <summary>
        /// Gets the name of the web part.
        /// </summary>
        /// <param name="webPartUrl">The web part URL.</param>
        /// <param name="webPartId">The web part id.</param>
        /// <returns></returns>
        public string GetWebPartTitle(string webPartUrl, string webPartId)
        {
            // The title is wrapped in an anonymous object, giving a reply of the form {"title":
            // ...}.
            return JsonConvert.SerializeObject(new { title = SharePointUtils.GetWebPartTitle(webPartUrl, webPartId) });
        }

        /// <summary>
        /// Get list of suggestions for the given text box
        /// </summary>
        /// <param name="webPartId">webpart id</param>
        /// <param name="name">provider name</param>
        /// <param name="fieldName">field name</param>
        /// <returns></returns>
        public string GetSuggestions(string webPartId, string name, string fieldName)
        {
            // The provider and configuration lookups sit outside the try, so their exceptions
            // reach the caller instead of becoming a false reply.
            Providers.Base.IDataProvider Provider = ProviderManager.GetProvider(webPartId, name, string.Empty);

            var chartConfigurationManager = new ChartConfigurationManager(true);
            var chartConfigInstance = chartConfigurationManager.Get(webPartId);
            // The reply pairs a flag with a payload. Success gives true plus the suggestion list.
            // A suggestion-limit exception gives false plus true, and any other error false plus
            // false. The limit catch must stay ahead of the general one for that case to be told
            // apart.
            try
            {
                List<string> suggestions = Provider.GetSuggestions(fieldName, chartConfigInstance);
                WeltetiaResponseBase<bool, List<string>> response = new WeltetiaResponseBase<bool, List<string>>(true, suggestions);
                return SerializeData(response);
            }
            catch (WeltetiaSuggestionLimitExceededException)
            {
                var response = new WeltetiaResponseBase<bool, bool>(false, true);
                return SerializeData(response);
            }
            catch (Exception)
            {
                var response = new WeltetiaResponseBase<bool, bool>(false, false);
                return SerializeData(response);
            }
        }
        #region "paging"

        /// <summary>
        /// Gets the paged data table.
        /// </summary>
        /// <param name="dt">The dt.</param>
        /// <param name="start">The start.</param>
        /// <param name="rowCount">The row count.</param>
        /// <returns></returns>
        private DataTable GetPagedDataTable(DataTable dt, int start, int rowCount)
        {
            // Clone copies the schema only, so the page has the same columns and no rows. Rows
            // from start to start + rowCount − 1 are imported, stopping at the end of the table.
            // For 120 rows, start 100 and rowCount 50, rows 100 to 119 are copied. A start past
            // the last row gives an empty page.
            DataTable pagedData = dt.Clone();
            for (int r = start; (r < (start + rowCount) && r < dt.Rows.Count); r++)
            {
                pagedData.ImportRow(dt.Rows[r]);
            }
            return pagedData;
        }

        #endregion

        /// <summary>
        /// Serializes the data.
        /// </summary>
        /// <param name="data">The data.</param>
        /// <returns>JSON serialized data</returns>
        private string SerializeData(object data)
        {
            // The custom date converter decides how DateTime values are written. The plain
            // JsonConvert calls elsewhere in this class use Json.NET's default date output.
            return JsonConvert.SerializeObject(data, new JSONDateTimeJsonConverter());
        }

        #region Feature methods
        /// <summary>
        /// Gets the feature version.
        /// </summary>
        /// <returns></returns>
        public string GetFeatureVersion()
        {
            // The parameterless form returns the JSON object, not the bare version text.
            return GetFeatureVersion(true);
        }

        /// <summary>
        /// Gets the feature version.
        /// </summary>
        /// <param name="Formatted">Formatted</param>
        /// <returns></returns>
        public string GetFeatureVersion(bool Formatted)
        {
            // For a version text X, Formatted true gives {"Version":"vX"}. False gives just X,
            // with no v prefix and no JSON.
            var version = SharePointUtils.GetFeatureVersion(LicensingHelper.DataPartsFeatureID).ToString();
            var _result = new { Version = Formatted ? string.Format("v{0}", version) : version };
            return Formatted ? JsonConvert.SerializeObject(_result) : _result.Version.ToString();
        }

        /// <summary>
        /// Gets the site admin.
        /// </summary>
        /// <returns></returns>
        public string GetSiteAdmin()
        {
            // Whatever IsRootAdmin returns is serialized as it is.
            return JsonConvert.SerializeObject(SecurityManager.IsRootAdmin());
        }

        /// <summary>
        /// Gets the SP WFE.
        /// </summary>
        /// <returns></returns>
        public IList<Instance> GetSPWFE(out Exception exception)
        {
            // Lists the farm's servers whose role is not Invalid, reading the farm under elevated
            // privileges. Each is named by server name plus the GetMd5Hash value of its id. On
            // error the exception comes back through the out parameter with a null list, so
            // callers test the list for null instead of catching.
            IList<Instance> instanceSPServers = new List<Instance>();
            try
            {
                // The list is filled inside the elevated delegate. The closure captures it, so the
                // servers added there are visible once the call returns.
                SPSecurity.RunWithElevatedPrivileges(delegate
                {
                    SPServerCollection spServerCollection = SPFarm.Local.Servers;
                    if (spServerCollection != null && spServerCollection.Count > 0)
                    {
                        foreach (SPServer server in spServerCollection)
                        {
                            if (server.Role != SPServerRole.Invalid)
                            {
                                instanceSPServers.Add(new Instance(server.Name, EncryptionHelper.GetMd5Hash(server.Id.ToString())));
                            }
                        }
                    }
                });
            }
            catch (Exception ex)
            {
                exception = ex;
                return null;
            }
            exception = null;
            return instanceSPServers;
        }

        /// <summary>
        /// Gets the SP servers.
        /// </summary>
        /// <returns></returns>
        public string GetSPServers()
        {
            try
            {
                Exception exception;
                // A null list means GetSPWFE caught an error, and its message is reported.
                // Otherwise the list, already serialized, is spliced into the msg field of a
                // JSON-like string, which is serialized once more as a string.
                IList<Instance> instanceSPServers = GetSPWFE(out exception);
                if (instanceSPServers == null)
                    return Utils.SerializeObject("{success: \"false\", msg: \"" + exception.Message + "\"}");
                else
                {
                    var serverList = Utils.SerializeObject(instanceSPServers);
                    // The list is cleared only after serverList was built from it, so the returned
                    // text still contains every server.
                    instanceSPServers.Clear();
                    return Utils.SerializeObject("{success: \"true\", msg: " + serverList + "}");
                }
            }
            catch (Exception ex)
            {
                return Utils.SerializeObject("{success: \"false\", msg: \"" + ex.Message + "\"}");
            }
        }

        /// <summary>
        /// Gets the activation list.
        /// </summary>
        /// <returns></returns>
        public string GetActivationList()
        {
            try
            {
                // The server information is serialized directly. Failures become the same
                // success-false string shape used by the other licensing methods.
                return Utils.SerializeObject(LicensingHelper.GetAllServerInformations());
            }
            catch (Exception ex)
            {
                return Utils.SerializeObject("{success: \"false\", msg: \"" + ex.Message + "\"}");
            }
        }

        /// <summary>
        /// Activates the feature on a server with the given license key.
        /// </summary>
        /// <param name="serverName">The server name.</param>
        /// <param name="serverGuid">The server id.</param>
        /// <param name="licenseKey">The license key.</param>
        /// <returns></returns>
        public string ActivateFeature(string serverName, string serverGuid, string licenseKey)
        {
            WeltetiaLicenseResponse response;
            try
            {
                // The license is added with false as the fourth argument and the current local
                // time formatted by GetFormattedDate. An exception returns the error string;
                // otherwise the license response object is serialized.
                response = LicensingHelper.AddLicense(licenseKey, serverName, serverGuid, false, LicensingHelper.GetFormattedDate(DateTime.Now));
            }
            catch (Exception ex)
            {
                return Utils.SerializeObject("{success: \"false\", msg: \"" + ex.Message + "\"}");
            }
            return Utils.SerializeObject(response);
        }

        /// <summary>
        /// Clears the error logs.
        /// </summary>
        /// <returns></returns>
        public string ClearErrorLogs(string command)
        {
            SPWeb spweb = null;
            SPSite spsite = null;
            Guid siteID = SPContext.Current.Site.ID;

            // The site and root web are opened with elevated privileges, as in
            // DeleteExportedCharts.
            SPSecurity.RunWithElevatedPrivileges(delegate()
            {
                spsite = new SPSite(siteID);
                spweb = spsite.OpenWeb(spsite.RootWeb.ID);
            });            
            // The current AllowUnsafeUpdates value is kept so that it can be restored on each
            // path, the finally block included. Setting it to true lets the web accept the log
            // change.
            var allowUnsafeUpdatesException = spweb.AllowUnsafeUpdates;
            try
            {
                spweb.AllowUnsafeUpdates = true;
                var bSucceeded = false;
                // A command of exactly "rename", compared with case, renames the log list. Any
                // other value, including null, clears the logs instead.
                if (command == "rename")
                {
                    bSucceeded = LogManager.RenameList(spweb);
                }
                else
                {
                    bSucceeded = LogManager.ClearLogs(spweb);
                }
                spweb.AllowUnsafeUpdates = allowUnsafeUpdatesException;
                if (bSucceeded)
                    return JsonConvert.SerializeObject("{success: \"true\", errortype: \"Error logs has been cleared.\"}");
                else
                    return JsonConvert.SerializeObject("{success: \"false\", errortype: \"Unable to delete error logs.\"}");
            }
            catch (Exception)
            {
                spweb.AllowUnsafeUpdates = allowUnsafeUpdatesException;
                return JsonConvert.SerializeObject("{success: \"false\", errortype: \"Unable to delete error logs.\"}");
            }
            finally
            {
                spweb.AllowUnsafeUpdates = allowUnsafeUpdatesException;
                spweb.Dispose();
                spsite.Dispose();
                spweb = null;
                spsite = null;
            }
        }

        /// <summary>
        /// Imports the license keys.
        /// </summary>
        /// <returns></returns>
        public string ImportLicenseKeys()
        {
            try
            {
                // The import result is serialized as returned. Failures use the shared
                // success-false string.
                return Utils.SerializeObject(WeltetiaChartsLicensing.ImportLicenseKeys());
            }
            catch (Exception ex)
            {
                return Utils.SerializeObject("{success: \"false\", msg: \"" + ex.Message + "\"}");
            }
        }

        /// <summary>
        /// Surrenders the license.
        /// </summary>
        /// <param name="key">The key.</param>
        /// <param name="serverId">The server id.</param>
        /// <returns></returns>
        public string SurrenderLicense(string key, string serverId)
        {
            try
            {
                // The surrender result for the key and server id is serialized directly; any
                // exception becomes the success-false string.
                return Utils.SerializeObject(LicensingHelper.SurrenderLicense(key, serverId));
            }
            catch (Exception ex)
            {
                return Utils.SerializeObject("{success: \"false\", msg: \"" + ex.Message + "\"}");
            }
        }

        /// <summary>
        /// Acts the lic mode from CA.
        /// </summary>
        /// <param name="licMode">The lic mode.</param>
        /// <returns></returns>
        public string ActLicModeFromCA(string licMode)
        {
            try
            {
                // FreeLicense in any casing first re-applies licenses on each front-end server.
                // For every server and every product type, the server's last license record is
                // checked. If its key is one of the two listed for that product, the replacement
                // key named in that branch is activated through ActivateFeature.
                if (licMode.Equals("FreeLicense", StringComparison.OrdinalIgnoreCase))
                {
                    Exception exception;
                    IList<Instance> instanceSPServers = GetSPWFE(out exception);
                    // If the server list cannot be read, the reply carries the exception message
                    // with success true and returns at once. The fresh-install flag reset below is
                    // then skipped.
                    if (instanceSPServers == null)
                        return Utils.SerializeObject("{success: \"true\", msg: \"" + exception.Message + "\"}");
                    else
                    {
                        Action<WeltetiaProductType, Instance> ProductAction = delegate(WeltetiaProductType ProductType, Instance wfe)
                            {
                                // LastOrDefault takes the last record the helper returns. A server
                                // with no record for the product is skipped.
                                var item = LicensingHelper.GetLicenseByServerId(wfe.Value, ProductType).LastOrDefault();
                                if (item != null)
                                {
                                    if(ProductType == WeltetiaProductType.WeltetiaCharts)
                                    {
                                        if (item.LicenseKey.Equals("<CHARTS_NOT_FOUND_RESPONSE_KEY>") || item.LicenseKey.Equals("<CHARTS_DEVELOPMENT_LICENSE_KEY>"))
                                        {
                                            ActivateFeature(wfe.Name, wfe.Value, "<CHARTS_DEVELOPMENT_LICENSE_KEY>");
                                        }
                                    }
                                    else if (ProductType == WeltetiaProductType.DVS_Socialcast)
                                    {
                                        if (item.LicenseKey.Equals("<SOCIALCAST_LICENSE_KEY_A>") || item.LicenseKey.Equals("<SOCIALCAST_LICENSE_KEY_B>"))
                                        {
                                            ActivateFeature(wfe.Name, wfe.Value, "<SOCIALCAST_LICENSE_KEY_A>");
                                        }
                                    }
                                }
                            };
                        foreach (var wfe in instanceSPServers)
                        {
                            // Every value of the product-type enum is visited, but only the two
                            // handled in ProductAction can lead to an activation.
                            foreach (var productType in Utils.EnumGetValues<WeltetiaProductType>())
                            {
                                ProductAction(productType, wfe);
                            }
                        }
                    }
                }
                // For FreeLicense or ProLicense the fresh-install flag is cleared for both product
                // types. Any other mode changes nothing and only returns the activation list.
                if (licMode.Equals("FreeLicense", StringComparison.OrdinalIgnoreCase) || licMode.Equals("ProLicense", StringComparison.OrdinalIgnoreCase))
                {
                    LicensingHelper.SetFreshInstallFlagToNull(WeltetiaProductType.WeltetiaCharts, null, "");
                    LicensingHelper.SetFreshInstallFlagToNull(WeltetiaProductType.DVS_Socialcast, null, "");
                }
                // The reply is the current activation list, so the client sees the result of any
                // activations above.
                return GetActivationList();
            }
            catch (Exception ex)
            {
                return Utils.SerializeObject("{success: \"false\", msg: \"" + ex.Message + "\"}");
            }
        }

        /// <summary>
        /// Checks the license mode.
        /// </summary>
        /// <returns></returns>
        public string CheckLicenseMode()
        {
            try
            {
                // The mode is converted with ToString and placed in the msg field of a JSON-like
                // string, which is then serialized as a JSON string.
                return Utils.SerializeObject("{success: \"true\", msg: \"" + LicensingHelper.CheckLicenseMode().ToString() + "\"}");
            }
            catch (Exception ex)
            {
                return Utils.SerializeObject("{success: \"false\", msg: \"" + ex.Message + "\"}");
            }
        }
        #endregion

        #region "Cascaded Web"

        /// <summary>
        /// Gets the sub webs.
        /// </summary>
        /// <param name="siteID">The site ID.</param>
        /// <returns></returns>
        public string GetSubWebs(string siteID)
        {
            // siteID goes to the helper as text, unparsed, and the helper's result is serialized
            // unchanged.
            return JsonConvert.SerializeObject(SPOperationHelper.GetSubWebs(siteID));
        }

        /// <summary>
        /// Gets the sub site URL by web ID.
        /// </summary>
        /// <returns></returns>
        public string GetSubSites()
        {
            // Serializes the helper's sub-site result. No site argument is passed, so the helper
            // works from its own context.
            return JsonConvert.SerializeObject(SPOperationHelper.GetSubSites());
        }

        /// <summary>
        /// Gets the web applications.
        /// </summary>
        /// <returns></returns>
        public string GetWebApplication()
        {
            // Web application data comes from SPOperationHelper and is serialized as returned.
            return JsonConvert.SerializeObject(SPOperationHelper.GetWebApplication());
        }

        /// <summary>
        /// Gets the sites.
        /// </summary>
        /// <param name="webAppId">The web app id.</param>
        /// <returns></returns>
        public string GetSites(string webAppId)
        {
            // webAppId is passed through unparsed, and the sites the helper returns are
            // serialized.
            return JsonConvert.SerializeObject(SPOperationHelper.GetSites(webAppId));
        }

        #endregion

        /// <summary>
        /// Names of the service methods.
        /// </summary>
        public static class Methods
        {
            /// <summary>
            /// Each constant's value equals its own name; for example, GetData holds "GetData". The
            /// one GetData name covers both overloads in this class.
            /// </summary>
            public const string GetProviderTypes = "GetProviderTypes";
            public const string GetProviderNames = "GetProviderNames";
            public const string GetProviderConfiguration = "GetProviderConfiguration";
            public const string SaveProviderConfiguration = "SaveProviderConfiguration";
            public const string Connect = "Connect";
            public const string ConnectToListUrl = "ConnectToListUrl";
            public const string GetData = "GetData";
            public const string GetHotSpotData = "GetHotSpotData";
            public const string GetColumns = "GetColumns";
            public const string GetColumnsToView = "GetColumnsToView";
            public const string GetEntities = "GetEntities";
            public const string GetFilterOperations = "GetFilterOperations";
            public const string GetViews = "GetViews";
            public const string SaveView = "SaveView";
            public const string GetViewQuery = "GetViewQuery";
            public const string GetListFolders = "GetListFolders";
            public const string GetFolderDataPreview = "GetFolderDataPreview";
            public const string GetSQLViews = "GetSQLViews";
            public const string GetInstances = "GetInstances";
            public const string GetNamedRanged = "GetNamedRanged";
            public const string GetProviderWebParts = "GetProviderWebParts";
            public const string GetDefaultExcelRange = "GetDefaultExcelRange";
            public const string SetChartProvider = "SetChartProvider";
            public const string SaveChartConfiguration = "SaveChartConfiguration";
            public const string GetChartConfiguration = "GetChartConfiguration";
            public const string GetAggregateFunctions = "GetAggregateFunctions";
            public const string GetChartXml = "GetChartXml";
            public const string GetChartXmlPreview = "GetChartXmlPreview";
            public const string GetChartXmlPreviewForDynamicFilter = "GetChartXmlPreviewForDynamicFilter";
            public const string GetDrillDownChartXml = "GetDrillDownChartXml";
            public const string GetFeatureVersion = "GetFeatureVersion";
            public const string GetAvailableExportCharts = "GetAvailableExportCharts";
            public const string ExportCharts = "ExportCharts";
            public const string ParseExportedCharts = "ParseExportedCharts";
            public const string GetExportedCharts = "GetExportedCharts";
            public const string ImportChart = "ImportChart";
            public const string GetDebugInformation = "GetDebugInformation";
            public const string GetDebugInformationSim = "GetDebugInformationSim";
            public const string GetSiteAdmin = "GetSiteAdmin";
            public const string GetConnectedWebPartData = "GetConnectedWebPartData";
            public const string GetProviderParts = "GetProviderParts";
            public const string GetSubWebs = "GetSubWebs";
            public const string GetSubSites = "GetSubSites";
            public const string GetWebApplication = "GetWebApplication";
            public const string GetSites = "GetSites";
            public const string GetFilterColumnsToView = "GetFilterColumnsToView";
            public const string GetSPServers = "GetSPServers";
            public const string InsertLicenseKey = "InsertLicenseKey";
            public const string GetActivationList = "GetActivationList";
            public const string ImportLicenseKeys = "ImportLicenseKeys";
            public const string SurrenderLicense = "SurrenderLicense";
            public const string ActLicModeFromCA = "ActLicModeFromCA";
            public const string CheckLicenseMode = "CheckLicenseMode";
            public const string GetWebPartTitle = "GetWebPartTitle";
            public const string GetDrillDownXML = "GetDrillDownXML";
            public const string ClearErrorLogs = "ClearErrorLogs";
            public const string DownloadServerDetails = "DownloadServerDetails";
            public const string DownloadContent = "DownloadContent";
            public const string DownloadExportedCharts = "DownloadExportedCharts";
            public const string GetSuggestions = "GetSuggestions";
        }
    }
}
