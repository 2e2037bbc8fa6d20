namespace Weltetia.DataGrid
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Data;
    using System.Linq;
    using Newtonsoft.Json;
    using Weltetia.Charts.Logs;
    using Weltetia.Common.Utils;
    using Weltetia.Common.Utils.Extension;
    using Weltetia.Common.Utils.JSONConverter;
    using Weltetia.Data.Sources;
    using Weltetia.Data.Sources.Base;
    using Weltetia.Data.Sources.Components;
    using Weltetia.Data.Sources.Components.SPListHelpers;
    using Weltetia.Data.Sources.Configuration;
    using Weltetia.Data.Sources.Operations;
    using Weltetia.DataGrid.Components;
    using Weltetia.Licensing;
    using Microsoft.SharePoint;

    public class WebRequestHandler : System.Web.UI.Page
    {

        #region Private Properties

        /// <summary>
        /// Id of web part
        /// </summary>
        private string webPartIdProp;

        #endregion

        /// <summary>
        /// WebPart wizard steps
        /// </summary>
        internal enum DataGridWizardStep
        {
            /// <summary>
            /// Datasource
            /// </summary>
            DataSource = 0,

            /// <summary>
            /// Filter
            /// </summary>
            Filter = 1,

            /// <summary>
            /// Select field
            /// </summary>
            SelectFields = 2,

            /// <summary>
            /// Grouping
            /// </summary>
            Grouping = 3,

            /// <summary>
            /// GridAggregataion
            /// </summary>
            GridAggregataion = 4,

            /// <summary>
            /// Sorting
            /// </summary>
            Sorting = 5,

            /// <summary>
            /// Default settings
            /// </summary>
            DefaultSettings = 6,

            /// <summary>
            /// Column labeling position
            /// </summary>
            ColumnLabelPosition = 7,

            /// <summary>
            /// Cell formatting
            /// </summary>
            CellFormatting = 8,

            /// <summary>
            /// Numger formatting
            /// </summary>
            NumberFormatting = 9,

            /// <summary>
            /// Cell conditional formatting
            /// </summary>
            CellConditionalFormatting = 10,

            /// <summary>
            /// Row condition formatting
            /// </summary>
            RowConditionalFormatting = 11,

            /// <summary>
            /// User interaction
            /// </summary>
            UserInteraction = 12,

            /// <summary>
            /// Other settings
            /// </summary>
            OtherSettings = 13
        }

        /// <summary>
        /// Represents dashboard request methods name
        /// </summary>
        internal static class RequestMethods
        {
            /// <summary>
            /// Method name of Connect
            /// </summary>
            internal const string Connect = "Connect";

            /// <summary>
            /// Method name of GetAvailableDataSources
            /// </summary>
            internal const string GetAvailableDataSources = "GetAvailableDataSources";

            /// <summary>
            /// Method name of GetConfiguration
            /// </summary>
            internal const string GetConfiguration = "GetConfiguration";

            /// <summary>
            /// Method name of SaveConfiguration
            /// </summary>
            internal const string SaveConfiguration = "SaveConfiguration";

            /// <summary>
            /// Weltetia Dashboard web service method name
            /// </summary>
            internal const string GetGridSettings = "GetGridSettings";

            /// <summary>
            /// Method name of GetDataGridJSON
            /// </summary>
            internal const string GetDataGridJSON = "GetDataGridJSON";

            /// <summary>
            /// Method name of GetExternalSystems
            /// </summary>
            internal const string GetExternalSystems = "GetExternalSystems";

            /// <summary>
            /// Method name of GetEntities
            /// </summary>
            internal const string GetEntities = "GetEntities";

            /// <summary>
            /// Method name of GetExcelSheetNames
            /// </summary>
            internal const string GetExcelSheetNames = "GetExcelSheetNames";

            /// <summary>
            /// Method name of GetNamedRanged
            /// </summary>
            internal const string GetNamedRanged = "GetNamedRanged";

            /// <summary>
            /// Method name of GetDefaultExcelRange
            /// </summary>
            internal const string GetDefaultExcelRange = "GetDefaultExcelRange";

            /// <summary>
            /// Method name of GetConnectableWebParts
            /// </summary>
            internal const string GetConnectableWebParts = "GetConnectableWebParts";

            /// <summary>
            /// Method name of GetSQLTables
            /// </summary>
            internal const string GetSQLTables = "GetSQLTables";

            /// <summary>
            /// Method name of GetSQLViews
            /// </summary>
            internal const string GetSQLViews = "GetSQLViews";

            /// <summary>
            /// Method name of GetSPLists
            /// </summary>
            internal const string GetSPLists = "GetSPLists";

            /// <summary>
            /// Method name of GetSPListViews
            /// </summary>
            internal const string GetSPListViews = "GetSPListViews";

            /// <summary>
            /// Method name of GetSPListData
            /// </summary>
            internal const string GetSPListData = "GetSPListData";

            /// <summary>
            /// Method name of GetSPListViewQuery
            /// </summary>
            internal const string GetSPListViewQuery = "GetSPListViewQuery";

            /// <summary>
            /// Method name of GetListFolders
            /// </summary>
            internal const string GetListFolders = "GetListFolders";

            /// <summary>
            /// Method name of GetWebApplication
            /// </summary>
            internal const string GetWebApplication = "GetWebApplication";

            /// <summary>
            /// Method name of GetSubWebs
            /// </summary>
            internal const string GetSubWebs = "GetSubWebs";

            /// <summary>
            /// Method name of GetSubSites
            /// </summary>
            internal const string GetSubSites = "GetSubSites";

            /// <summary>
            /// Method name of GetSites
            /// </summary>
            internal const string GetSites = "GetSites";

            /// <summary>
            /// Method name of GetFolderDataPreview
            /// </summary>
            internal const string GetFolderDataPreview = "GetFolderDataPreview";

            /// <summary>
            /// Method name of GetDataGridPreviewJSON
            /// </summary>
            internal const string GetDataGridPreviewJSON = "GetDataGridPreviewJSON";

            /// <summary>
            /// Method name of GetBdcExternalSystem
            /// </summary>
            internal const string GetBdcExternalSystem = "GetBdcExternalSystem";

            /// <summary>
            /// Method name of GetFeatureVersion
            /// </summary>
            internal const string GetFeatureVersion = "GetFeatureVersion";

            /// <summary>
            /// Method name of GetSuggestions
            /// </summary>
            internal const string GetSuggestions = "GetSuggestions";
        }

        #region Overrides

        /// <summary>
        /// Initialization for handler
        /// </summary>
        /// <param name="e"> Value of EventArgs </param>
        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);

            string webPartId = this.GetWebPartId();

            string method = Request["Method"];
            try
            {
                switch (method)
                {
                    case RequestMethods.Connect:
                        this.CreateResponse(this.Connect(webPartId, webPartId, Request["HostURL"]));
                        break;
                    case RequestMethods.GetAvailableDataSources:
                        this.CreateResponse(this.GetAvailableDataSources());
                        break;
                    case RequestMethods.GetDataGridJSON:
                        this.CreateResponse(this.GetDataGridJSON(
                                                    webPartId,
                                                    Request["ConsumedConnection"],
                                                    Request["collabFilter"],
                                                    Request["ConsumedQuery"]));
                        break;
                    
					case RequestMethods.GetDataGridPreviewJSON:
                        this.CreateResponse(this.GetDataGridPreviewJSON(webPartId));
                        break;
                    case RequestMethods.GetConfiguration:
                        this.CreateResponse(this.GetConfiguration(webPartId));
                        break;
                    case RequestMethods.SaveConfiguration:
                        this.SaveAndReturnConfiguration();
                        break;
                    case RequestMethods.GetGridSettings:
                        this.CreateResponse(
                            this.GetGridSettings(
                                    webPartId,
                                    Request["gridContainer"],
                                    Request["gridMessagesContainer"],
                                    Request["HostURL"],
                                    Request["isPreview"]));
                        break;
                    case RequestMethods.GetExternalSystems:
                        this.CreateResponse(this.GetExternalSystems(webPartId));
                        break;
                    case RequestMethods.GetEntities:
                        this.CreateResponse(this.GetEntities(webPartId));
                        break;
                    case RequestMethods.GetSPLists:
                        this.CreateResponse(this.GetSPLists(webPartId));
                        break;
                    case RequestMethods.GetSPListViewQuery:
                        this.CreateResponse(this.GetSPListViewQuery(webPartId, Request["viewId"], Request["listId"]));
                        break;
                    case RequestMethods.GetSPListViews:
                        this.CreateResponse(this.GetSPListViews(webPartId));
                        break;
                    case RequestMethods.GetFolderDataPreview:
                        this.CreateResponse(this.GetFolderDataPreview());
                        break;
                    case RequestMethods.GetListFolders:
                        this.CreateResponse(this.GetListFolders(webPartId));
                        break;
                    case RequestMethods.GetWebApplication:
                        this.CreateResponse(this.GetWebApplication());
                        break;
                    case RequestMethods.GetSubSites:
                        this.CreateResponse(this.GetSubSites());
                        break;
                    case RequestMethods.GetSubWebs:
                        this.CreateResponse(this.GetSubWebs());
                        break;
                    case RequestMethods.GetSites:
                        this.CreateResponse(this.GetSites());
                        break;
                    case RequestMethods.GetExcelSheetNames:
                        this.CreateResponse(this.GetExcelSheetNames(webPartId));
                        break;
                    case RequestMethods.GetNamedRanged:
                        this.CreateResponse(this.GetNamedRanged(webPartId));
                        break;
                    case RequestMethods.GetDefaultExcelRange:
                        this.CreateResponse(this.GetDefaultExcelRange(webPartId));
                        break;
                    case RequestMethods.GetConnectableWebParts:
                        this.CreateResponse(this.GetConnectableWebParts(webPartId, Request["HostURL"]));
                        break;
                    case RequestMethods.GetSQLTables:
                        this.CreateResponse(this.GetSQLTables(webPartId));
                        break;
                    case RequestMethods.GetSQLViews:
                        this.CreateResponse(this.GetSQLViews(webPartId));
                        break;
                    case RequestMethods.GetBdcExternalSystem:
                        this.CreateResponse(this.GetBdcExternalSystem(webPartId, Request["HostURL"]));
                        break;
                    case RequestMethods.GetFeatureVersion:
                        this.CreateResponse(this.GetFeatureVersion());
                        break;
                    case RequestMethods.GetSuggestions:
                        this.CreateResponse(this.GetSuggestions(webPartId, Request["columnName"]));
                        break;
                }
            }
            catch (Exception ex)
            {
                DataGridLogHelper.LogException(webPartId, ex);
                string errorMessage = ex.Message;
                if(ex is WeltetiaDataSourceException || ex is WeltetiaDataGridException)
                {
                    errorMessage = ex.Message;
                }

                var error = new
                {
                    Successful = false,
                    Message = errorMessage
                };

                this.CreateResponse(JsonConvert.SerializeObject(error));
            }
        }

        /// <summary>
        /// Gets current Data Parts version
        /// </summary>
        /// <returns> Data Parts version </returns>
        private string GetFeatureVersion()
        {
            return GetFeatureVersion(true);
        }
        /// <summary>
        /// Gets current Data Parts version
        /// </summary>
        /// <returns> Data Parts version </returns>
        private string GetFeatureVersion(bool Formatted)
        {
            var version = SharePointUtils.GetFeatureVersion(LicensingHelper.DataPartsFeatureID);
            var featureVersion = new
            {
                Version = Formatted ? (string.Format("v{0}", version.ToString())) : version.ToString()
            };

            if (!Formatted)
            {
                return featureVersion.Version.ToString();
            }

            return JsonConvert.SerializeObject(featureVersion);
        }

        /// <summary>
        /// Gets grid configuration
        /// </summary>
        /// <param name="webPartID">Web part ID</param>
        /// <returns>Grid configuration</returns>
        private DataGridConfiguration GetGridConfiguration(string webPartID)
        {
            DataGridConfigurationStorage storage = new DataGridConfigurationStorage();
            return storage.Get(webPartID);
        }

        /// <summary>
        /// Gets datasource configuration
        /// </summary>
        /// <param name="webPartID">Web part ID</param>
        /// <returns>DataSource configuration</returns>
        private DataSourceConfiguration GetDataSourceConfiguration(string webPartID)
        {
            DataSourceConfigurationStorage storage = new DataSourceConfigurationStorage();
            return storage.Get(webPartID);
        }

        /// <summary>
        /// Gets web part ID from request. Generates request if it doesn't exist.
        /// </summary>
        /// <returns> String webpart id </returns>
        private string GetWebPartId()
        {
            string webPartId = Request["WebPartId"];
            webPartIdProp = String.IsNullOrEmpty(webPartId) ? webPartIdProp : webPartId;
            return webPartId;
        }

        /// <summary>
        /// Creating response with succes information and message
        /// </summary>
        /// <param name="isSuccess"> Value of IsSuccess </param>
        /// <param name="message"> Value of message </param>
        /// <param name="additionalResponse"> Value of additionalResponse </param>
        private void CreateResponseWithFormatting(bool isSuccess, string message, String additionalResponse)
        {
            if (String.IsNullOrEmpty(additionalResponse))
            {
                this.CreateResponse(
                        "{ \"Successful\":\"" + isSuccess.ToString().ToLower() + "\",\"Message\":\"" + message + "\"}");
            }
            else
            {
                this.CreateResponse(
                        "{ \"Successful\":\""
                        + isSuccess.ToString().ToLower()
                        + "\",\"Message\":\""
                        + message
                        + "\"," + additionalResponse + "}");
            }
        }

        /// <summary>
        /// Adds a UTF-8 BOM preamble if response charset is UTF-8
        /// </summary>
        /// <param name="data"> The response data to output </param>
        private void CreateResponse(string data)
        {
            this.CreateResponse(data, "application/json");
        }

        /// <summary>
        /// Adds a UTF-8 BOM preamble if response charset is UTF-8
        /// </summary>
        /// <param name="data"> The response data to output </param>
        /// <param name="contentType"> The content type </param>
        private void CreateResponse(string data, string contentType)
        {
            this.Response.Clear();
            this.Response.ContentType = contentType;
            this.Response.Charset = "utf-8";
            this.Response.BinaryWrite(new byte[] { 0xef, 0xbb, 0xbf });
            this.Response.Output.Write(data);
            this.Response.Output.Flush();
            this.Response.Output.Close();
        }

        #endregion Overrides

        #region Private Methods

        /// <summary>
        /// Connects to datasource and gets result info
        /// </summary>
        /// <param name="webPartId">Web part ID</param>
        /// <param name="name">Name of datasource</param>
        /// <param name="url">Url of data source</param>
        /// <returns>Json result of connection</returns>
        public string Connect(string webPartId, string name, string url)
        {
            IDataSource dataSource = DataSourceManager.GetDataSource(webPartId);
            return JsonConvert.SerializeObject(dataSource.Connect(url));
        }


        /// <summary>
        /// Gets all available datasources
        /// </summary>
        /// <returns> String JsonResult </returns>
        private string GetAvailableDataSources()
        {
            return JsonConvert.SerializeObject(DataSourceHelper.GetAvailableDataSourceList());
        }


        /// <summary>
        /// Gets configuration of web part
        /// </summary>
        /// <param name="webPartID">Web part ID</param>
        /// <returns>Configuration of web part</returns>
        private string GetConfiguration(string webPartID)
        {
            DataGridConfiguration dataGridConfiguration = this.GetGridConfiguration(webPartID);
            bool isFirstRun = false;

            //Fail save mechanizm to retrieve data source configuration
            isFirstRun = (string.IsNullOrEmpty(Request["firstRun"]) ? false : (Request["firstRun"] == "true"));

            if (dataGridConfiguration == null)
            {
                isFirstRun = true;
                dataGridConfiguration = new DataGridConfiguration(webPartID);
            }

            if (dataGridConfiguration.ColumnConfigurations != null)
            {
                var attachmentColumn = dataGridConfiguration.ColumnConfigurations.Where(i => i.Value.ColumnCaption.Contains("Attachment(s)")).Select(i => i.Value).FirstOrDefault();
                if (attachmentColumn != null)
                {
                    attachmentColumn.AllowCustomization = false;
                }
            }
            DataSourceConfiguration dataSourceConfiguration = null;
            IEnumerable<DataColumn> columns = null;
            try
            {
                IDataSource useSource = DataSourceManager.GetDataSource(webPartID);
                dataSourceConfiguration = (useSource != null ? useSource.Configuration : null);

                columns = useSource.GetAllColumns();
                /*Since attachments are not allowed on the list from API - therefore sent them as virtual columns to the user*/
                if (useSource.Configuration.SPListConfiguration != null)
                {

                    if (!useSource.Configuration.SPListConfiguration.IsLibrary)
                    {
                        var enumerableColumns = columns.ToList();
                        enumerableColumns.Add(new DataColumn("Attachment(s)", typeof(string)) { Caption = "Attachment(s)" });

                        columns = enumerableColumns;
                    }
                    //Sharepoint lists doesnt like ID column, so trying to ignore it. 
                    if (useSource.Configuration.Type == DataSourceType.SPList && dataGridConfiguration.ColumnConfigurations != null && dataGridConfiguration.ColumnConfigurations.ContainsKey("ID"))
                    {

                        if (!(useSource.Configuration.SelectedFields.Contains("ID") && useSource.Configuration.SelectedFields.Contains("id")))
                        {
                            dataGridConfiguration.ColumnConfigurations.Remove("ID");
                        }
                    }
                }
            }
            catch (WeltetiaDataSourceException)
            {
                if (!isFirstRun)
                {
                    throw;
                }
            }

            

            return JsonConvert.SerializeObject(
                    new
                    {
                        DataSource = dataSourceConfiguration,
                        DataGridConfiguration = dataGridConfiguration,
                        FieldList = (columns != null && columns.Count() > 0) ? 
                        columns.Select(col => new
                        {
                            ColName = col.ColumnName,
                            DisplayName = col.Caption.HtmlEncode(),
                            Type = DataTableExtensions.GetSimplifiedColumnType(col).FirstLetterToUpper(),
                            DefaultSort = "sort",
                            IsSelected = dataSourceConfiguration != null && dataSourceConfiguration.SelectedFields != null ? dataSourceConfiguration.SelectedFields.Contains(col.ColumnName) : false
                        }):null

                    });
        }
        /// <summary>
        /// Saves configuration of web part 
        /// </summary>
        private void SaveAndReturnConfiguration()
        {
            string wizardStepNumber = Request["wizardStepNumber"];
            string getConfigResponse = Request["getConfigResponse"];

            string webPartId = Request["webPartId"];
            ConfigurationInfo configuration = JsonConvert.DeserializeObject<ConfigurationInfo>(Request["configuration"]);

            if (configuration.DataSourceConfiguration.Type == DataSourceType.SPList && configuration.DataGridConfiguration.ColumnConfigurations != null && configuration.DataGridConfiguration.ColumnConfigurations.ContainsKey("ID"))
            {
                configuration.DataGridConfiguration.ColumnConfigurations.Remove("ID");
            }

            if (!string.IsNullOrEmpty(getConfigResponse) && getConfigResponse.Equals("1"))
            {
                //Flush saved wizardsteps if changed
                if (wizardStepNumber.Equals("0"))
                {
                    configuration.DataSourceConfiguration.SelectedFields = null;
                    configuration.DataSourceConfiguration.FilterOperations = null;
                    configuration.DataSourceConfiguration.GroupOperation = null;
                    configuration.DataGridConfiguration.AggregationSettings = null;
                    configuration.DataSourceConfiguration.SortOperations = null;
                    configuration.DataSourceConfiguration.TopOperation = null;
                    configuration.DataGridConfiguration.ColumnConfigurations = null;
                    configuration.DataGridConfiguration.RowConditionalFormattings = null;
                    configuration.DataGridConfiguration.ResetInteraction();
                    configuration.DataGridConfiguration.ExportSettings = null;
                    this.ClearSavedDataSourceConfig(configuration.DataSourceConfiguration);

                }
                else if (wizardStepNumber.Equals("2"))
                {
                    configuration.DataSourceConfiguration.GroupOperation = new GroupByOperations();
                    configuration.DataGridConfiguration.AggregationSettings = null;

                    this.ClearInvalidRowConditions(configuration.DataGridConfiguration.RowConditionalFormattings, configuration.DataSourceConfiguration.SelectedFields);

                }
                else if (wizardStepNumber.Equals("3"))
                {
                    configuration.DataGridConfiguration.AggregationSettings = null;

                    List<string> groupByFields = new List<string>();
                    if (configuration.DataSourceConfiguration.GroupOperation != null)
                    {
                        if(configuration.DataSourceConfiguration.GroupOperation.GroupByColumns != null)
                        {
                            groupByFields.AddRange(configuration.DataSourceConfiguration.GroupOperation.GroupByColumns.Select(s => s.ColumnName));
                        }

                        if(configuration.DataSourceConfiguration.GroupOperation.GroupValues != null)
                        {
                            groupByFields.AddRange(configuration.DataSourceConfiguration.GroupOperation.GroupValues.Select(s => s.ColumnName));
                        }
                    }
                    this.ClearInvalidRowConditions(configuration.DataGridConfiguration.RowConditionalFormattings, groupByFields);

                }
            }

            this.SaveConfiguration(webPartId, configuration, wizardStepNumber);
            if (!string.IsNullOrEmpty(getConfigResponse) && getConfigResponse.Equals("1"))
            {
                if (wizardStepNumber.Equals("0"))
                {
                    //load the changed configuration
                    IEnumerable<DataColumn> columns = (DataSourceFactory.GetDataSource(configuration.DataSourceConfiguration).GetAllColumns());
                    if (columns != null && columns.Count() > 0)
                    {
                        configuration.DataSourceConfiguration.SelectedFields = columns.Select(x => x.ColumnName).ToList();
                        this.SaveConfiguration(webPartId, configuration, wizardStepNumber);
                    }
                }
                this.CreateResponseWithFormatting(true, DataGridLocalizationHelper.Settings.GetLocalizedCommonString("Response_ConnectionSucceeded"), "\"Settings\":" + JsonConvert.SerializeObject(this.GetConfiguration(webPartId)));
            }
            else if (!String.IsNullOrEmpty(getConfigResponse) && getConfigResponse == "SPListURL")
            {
                var result = SPListUrlHelper.ConnectToListUrl(configuration.DataSourceConfiguration.SPListConfiguration);
                this.CreateResponse(JsonConvert.SerializeObject(result));
            }
            else if (!String.IsNullOrEmpty(getConfigResponse) && getConfigResponse == "ExcelLoad")
            {
                var sheetNames = this.GetExcelSheetNames();
                if (sheetNames.Count > 0)
                {
                    string firstSheetName = sheetNames.First().Key;
                    configuration.DataSourceConfiguration.ExcelConfiguration.SheetName = firstSheetName;

                    string defaultExcelRange = new ExcelDataSource(configuration.DataSourceConfiguration).GetDefaultExcelRange(firstSheetName);
                    this.CreateResponseWithFormatting(true, DataGridLocalizationHelper.Settings.GetLocalizedCommonString("Response_Excel_SuccessfulLoad"), "\"ExcelSheetNames\":" + JsonConvert.SerializeObject(sheetNames) + ",\"ExcelNamedRange\":" + (this.GetNamedRanged(webPartId)) + ",\"DefaultExcelRange\":" + JsonConvert.SerializeObject(defaultExcelRange));
                }
                else
                {
                    this.CreateResponseWithFormatting(true, DataGridLocalizationHelper.Settings.GetLocalizedCommonString("Response_ConnectionSucceeded"), string.Empty);
                }
            }
            else if (!String.IsNullOrEmpty(getConfigResponse) && getConfigResponse == "oracleConnect")
            {
                var connectStatus = DataSourceFactory.GetDataSource(configuration.DataSourceConfiguration).Connect(null);
                this.CreateResponseWithFormatting(connectStatus.Successful, connectStatus.Message, String.Empty);
            }
            else
            {
                this.CreateResponseWithFormatting(true, DataGridLocalizationHelper.Settings.GetLocalizedCommonString("Response_ConnectionSucceeded"), String.Empty);
            }
        }

        /// <summary>
        /// Clears any row condition which has been adjusted to match the selected conditions
        /// </summary>
        /// <param name="rowConditionalFormattings">Row Condition Formattings</param>
        /// <param name="selectedFields">Selected fields</param>
        private void ClearInvalidRowConditions(IList<RowConditionalFormatting> rowConditionalFormattings, IList<string> selectedFields)
        {
            if (rowConditionalFormattings != null)
            {
                for (int i = rowConditionalFormattings.Count - 1; i >= 0; i--)
                {
                    if (rowConditionalFormattings[i].Conditions.Any(c => !selectedFields.Contains(c.ColumnName)))
                    {
                        rowConditionalFormattings.RemoveAt(i);
                    }
                }
            }
        }

        /// <summary>
        /// Clears all the details specific to a given datasource
        /// </summary>
        /// <param name="dataSourceConfiguration">The given DataSource</param>
        private void ClearSavedDataSourceConfig(DataSourceConfiguration dataSourceConfiguration)
        {
            switch (dataSourceConfiguration.Type)
            {
                case DataSourceType.SPList:
                    dataSourceConfiguration.SQLConfiguration = null;
                    dataSourceConfiguration.BdcConfiguration = null;
                    dataSourceConfiguration.ConnectableWebPartConfiguration = null;
                    dataSourceConfiguration.CsvConfiguration = null;
                    dataSourceConfiguration.ExcelConfiguration = null;
                    dataSourceConfiguration.ODBCConfiguration = null;
                    break;

                case DataSourceType.BDC:
                    dataSourceConfiguration.SQLConfiguration = null;
                    dataSourceConfiguration.SPListConfiguration = null;
                    dataSourceConfiguration.ConnectableWebPartConfiguration = null;
                    dataSourceConfiguration.CsvConfiguration = null;
                    dataSourceConfiguration.ExcelConfiguration = null;
                    dataSourceConfiguration.ODBCConfiguration = null;
                    break;

                case DataSourceType.ConnectedWebPart:
                    dataSourceConfiguration.SQLConfiguration = null;
                    dataSourceConfiguration.BdcConfiguration = null;
                    dataSourceConfiguration.SPListConfiguration = null;
                    dataSourceConfiguration.CsvConfiguration = null;
                    dataSourceConfiguration.ExcelConfiguration = null;
                    dataSourceConfiguration.ODBCConfiguration = null;
                    break;

                case DataSourceType.CSV:
                    dataSourceConfiguration.SQLConfiguration = null;
                    dataSourceConfiguration.BdcConfiguration = null;
                    dataSourceConfiguration.ConnectableWebPartConfiguration = null;
                    dataSourceConfiguration.SPListConfiguration = null;
                    dataSourceConfiguration.ExcelConfiguration = null;
                    dataSourceConfiguration.ODBCConfiguration = null;
                    break;

                case DataSourceType.Excel:
                    dataSourceConfiguration.SQLConfiguration = null;
                    dataSourceConfiguration.BdcConfiguration = null;
                    dataSourceConfiguration.ConnectableWebPartConfiguration = null;
                    dataSourceConfiguration.CsvConfiguration = null;
                    dataSourceConfiguration.SPListConfiguration = null;
                    dataSourceConfiguration.ODBCConfiguration = null;
                    break;

                case DataSourceType.MSSQL:
                case DataSourceType.Oracle:
                    dataSourceConfiguration.BdcConfiguration = null;
                    dataSourceConfiguration.SPListConfiguration = null;
                    dataSourceConfiguration.ConnectableWebPartConfiguration = null;
                    dataSourceConfiguration.CsvConfiguration = null;
                    dataSourceConfiguration.ExcelConfiguration = null;
                    dataSourceConfiguration.ODBCConfiguration = null;
                    break;

                case DataSourceType.ODBC:
                    dataSourceConfiguration.SQLConfiguration = null;
                    dataSourceConfiguration.BdcConfiguration = null;
                    dataSourceConfiguration.ConnectableWebPartConfiguration = null;
                    dataSourceConfiguration.CsvConfiguration = null;
                    dataSourceConfiguration.ExcelConfiguration = null;
                    dataSourceConfiguration.SPListConfiguration = null;
                    break;

                default:
                    break;
            }
        }

        /// <summary>
        /// Saves configuration of web part
        /// </summary>
        /// <param name="webPartID"> Web part id </param>
        /// <param name="configuration"> Conifguration info </param>
        /// <param name="wizardStepNumber"> The wizard step number </param>
        private void SaveConfiguration(string webPartID, ConfigurationInfo configuration, string wizardStepNumber)
        {
            DataGridWizardStep? wizardStep = null;
            int wizardStepNo;
            if (!String.IsNullOrEmpty(wizardStepNumber) && int.TryParse(wizardStepNumber, out wizardStepNo))
            {
                wizardStep = (DataGridWizardStep)wizardStepNo;
            }

            configuration.DataSourceConfiguration = DataGridBuilder.UpdateDataSourceConfiguration(wizardStep, webPartID, configuration.DataSourceConfiguration);
            //Save configuration information
            DataSourceConfigurationStorage storage = new DataSourceConfigurationStorage();
            storage.Save(configuration.DataSourceConfiguration);
            try
            {
                switch (wizardStep)
                {
                    case DataGridWizardStep.DataSource:
                    case DataGridWizardStep.SelectFields:
                    case DataGridWizardStep.Grouping:
                        //remove old cached datasource
                        CacheManager.Current.RemoveFromCache(webPartID);
                        IDataSource dataSource = DataSourceManager.GetDataSource(webPartID);
                        configuration.DataGridConfiguration = DataGridBuilder.UpdateColumnInformation(wizardStep, dataSource, configuration.DataGridConfiguration);
                        break;

                    case DataGridWizardStep.DefaultSettings:
                        configuration.DataGridConfiguration = DataGridBuilder.UpdateDefaultSettings(configuration.DataGridConfiguration);
                        break;

                    case DataGridWizardStep.Filter:
                    case DataGridWizardStep.Sorting:
                        //remove old cached datasource
                        CacheManager.Current.RemoveFromCache(webPartID);
                        break;

                    default:
                        break;
                }
            }
            catch (Exception ex)
            {
                DataGridLogHelper.LogException(webPartID, ex);
            }

            //save current theme name in webpart property
            if (wizardStep == DataGridWizardStep.OtherSettings)
            {
                DataGridWPPropertyManager.SaveThemeName(configuration.DataGridConfiguration.SelectedTheme);
            }

            //Save configuration information
            DataGridConfigurationStorage dataGridStorage = new DataGridConfigurationStorage();
            dataGridStorage.Save(configuration.DataGridConfiguration);
        }

        /// <summary>
        /// Weltetia Dashboard web service method and returns result of method
        /// </summary>
        /// <param name="webPartID"> Web part ID </param>
        /// <param name="dataGridPanelID"> The extjs grid panel id </param>
        /// <param name="lblMessageID"> The label id to show messages </param>
        /// <param name="pageURL"> The page to process </param>
        /// <param name="isPreview"> Whether the call for preview mode </param>
        /// <returns> String JsonResult </returns>
        public string GetGridSettings(string webPartID, string dataGridPanelID, string lblMessageID, string pageURL,string isPreview)
        {
            if(string.IsNullOrEmpty(isPreview))
            {
                isPreview = "true";
            }
            string webServiceURL = string.Format("{1}/_layouts/Weltetia/DataParts/DataGrid/WebService.aspx?WebPartId={0}&Method={3}&HostURL={2}", webPartID, SharePointUtils.GetCurrentWebSiteUrl(), pageURL, Convert.ToBoolean(isPreview) ? RequestMethods.GetDataGridPreviewJSON : RequestMethods.GetDataGridJSON);
            IDataSource source = DataSourceManager.GetDataSource(webPartID);
            DataGridConfiguration configuration = GetGridConfiguration(webPartID);

            bool showPagingControl = !isPreview.Equals("false", StringComparison.OrdinalIgnoreCase);
            return DataGridBuilder.GetGridSettingJSON(source, configuration, webServiceURL, dataGridPanelID, lblMessageID, showPagingControl, "preview");
        }

        /// <summary>
        /// Gets suggestion for column
        /// </summary>
        /// <param name="webPartID">Web part ID</param>
        /// <param name="columnName">Name of column</param>
        /// <returns>Result in json format</returns>
        private string GetSuggestions(string webPartID, string columnName)
        {
            var dataSource = DataSourceManager.GetDataSource(webPartID);
            IList<string> suggestions = null;
            bool isLimitExceed = false;
            bool successful = true;
            try
            {
                suggestions = dataSource.GetSuggestions(columnName);
            }
            catch (WeltetiaSuggestionLimitExceededException)
            {
                isLimitExceed = true;
                successful = false;
            }
            catch
            {
                successful = false;
            }
            return JsonConvert.SerializeObject(new 
            { 
                Successful = successful, 
                LimitExceed = isLimitExceed,
                Suggestions = suggestions
            });
        }

        /// <summary>
        /// Gets the JSON string of the data grid control
        /// </summary>
        /// <param name="webPartID">Web part ID</param>
        /// <param name="consumedConnection">Name of connection which is consumed</param>
        /// <param name="weltetiaDashboardFilters">Weltetia dashboard fitlers</param>
        /// <param name="consumedQuery">ConsumedQuery</param>
        /// <returns> Data grid as json string </returns>
        private string GetDataGridJSON(string webPartID, string consumedConnection, string weltetiaDashboardFilters,string consumedQuery)
        {
            DataGridConfiguration config = this.GetGridConfiguration(webPartID);
            return DataGridBuilder.GetJSON(webPartID, config, consumedConnection, weltetiaDashboardFilters, consumedQuery);
        }

        /// <summary>
        /// Gets the JSON string of the data grid control
        /// </summary>
        /// <param name="webPartID">Web part ID</param>
        /// <returns> Data grid as json string </returns>
        private string GetDataGridPreviewJSON(string webPartID)
        {
            DataGridConfiguration config = this.GetGridConfiguration(webPartID);
            return DataGridBuilder.GetPreviewJSON(webPartID, config);
        }
        /// <summary>
        /// Gets Excel sheet names in workbook
        /// </summary>
        /// <param name="webPartID">Web part ID</param>
        /// <returns>Excel sheet names in workbook</returns>
        private string GetExcelSheetNames(string webPartID)
        {
            ExcelDataSource excelDataSource = new ExcelDataSource(GetDataSourceConfiguration(webPartID));

            return JsonConvert.SerializeObject(excelDataSource.GetExcelSheetNames());
        }

        /// <summary>
        /// Gets Excel named ranges in workbook
        /// </summary>
        /// <param name="webPartID">Web part ID</param>
        /// <returns>Excel named ranges in workbook</returns>
        private string GetNamedRanged(string webPartID)
        {
            ExcelDataSource excelDataSource = new ExcelDataSource(GetDataSourceConfiguration(webPartID));

            return JsonConvert.SerializeObject(excelDataSource.GetNamedRanged());
        }

        /// <summary>
        /// Gets Excel range which is used
        /// </summary>
        /// <param name="webPartId">Web part ID</param>
        /// <returns>Excel range which is used</returns>
        private string GetDefaultExcelRange(string webPartId)
        {
            var configurationInfo = JsonConvert.DeserializeObject<ConfigurationInfo>(Request["configuration"]);
            this.SaveConfiguration(webPartId, configurationInfo, "0");

            DataSourceConfiguration configuration = this.GetDataSourceConfiguration(webPartId);

            ExcelDataSource excelDataSource = new ExcelDataSource(configuration);
            return JsonConvert.SerializeObject(excelDataSource.GetDefaultExcelRange(configuration.ExcelConfiguration.SheetName));
        }

        /// <summary>
        /// Gets named ranges in workbook
        /// </summary>
        /// <returns>Gets named ranges in workbook</returns>
        private IList<KeyValuePair<string, string>> GetNamedRanged()
        {
            string webPartId = Request["webPartId"];
            ExcelDataSource excelDataSource = new ExcelDataSource(GetDataSourceConfiguration(webPartId));

            return excelDataSource.GetNamedRanged();
        }

        /// <summary>
        /// Gets Excel sheet names in workbook
        /// </summary>
        /// <returns>Excel sheet names in workbook</returns>
        private IList<KeyValuePair<string, string>> GetExcelSheetNames()
        {
            string webPartId = Request["webPartId"];
            ExcelDataSource excelDataSource = new ExcelDataSource(GetDataSourceConfiguration(webPartId));

            return excelDataSource.GetExcelSheetNames();
        }


        /// <summary>
        /// Gets all available External Systems
        /// </summary>
        /// <param name="webPartID">Web part ID</param>
        /// <returns>List of External Systems in JSON format</returns>
        private string GetExternalSystems(string webPartID)
        {
            BdcDataSource dataSource = new BdcDataSource(null);
            return JsonConvert.SerializeObject(dataSource.GetExternalSystems());
        }

        /// <summary>
        /// Gets all available entities
        /// </summary>
        /// <param name="webPartID">Web part ID</param>
        /// <returns>List of entities in JSON format</returns>
        private string GetEntities(string webPartID)
        {
            BdcDataSource dataSource = new BdcDataSource(GetDataSourceConfiguration(webPartID));
            return JsonConvert.SerializeObject(new { Successful = true, Entities = dataSource.GetEntities(Request["externalSystem"]) });
        }

        private string GetBdcExternalSystem(string webPartID, String webPartURL)
        {
            var dataSource = new BdcDataSource(GetDataSourceConfiguration(webPartID));
            return JsonConvert.SerializeObject(dataSource.GetBdcExternalSystem(webPartURL));
        }

        /// <summary>
        /// Gets Connectable Web Parts
        /// </summary>
        /// <param name="webPartID">Web part ID</param>
        /// <param name="webPartURL">Web part URL</param>
        /// <returns> Returns all connectable web parts </returns>
        private string GetConnectableWebParts(string webPartID, String webPartURL)
        {
            ConnectableWebPartSource dataSource = new ConnectableWebPartSource(GetDataSourceConfiguration(webPartID));
            return JsonConvert.SerializeObject(dataSource.GetConnectableWebParts(webPartURL, webPartID));
        }

        /// <summary>
        /// Will retrieve the sites for the selected web application.
        /// </summary>
        /// <returns>return JSON </returns>
        private string GetSites()
        {
            string webAppId = Request["webAppId"];
            var jsonBytes = SPOperationHelper.GetSites(webAppId);

            return JsonConvert.SerializeObject(jsonBytes);
        }

        /// <summary>
        /// Get the sub-sites in the selected site.
        /// </summary>
        /// <returns>return JSON </returns>
        private string GetSubWebs()
        {
            string siteId = Request["siteID"];
            var jsonBytes = SPOperationHelper.GetSubWebs(siteId);

            return JsonConvert.SerializeObject(jsonBytes);
        }

        private string GetSubSites()
        {
            var jsonBytes = SPOperationHelper.GetSubSites();

            return JsonConvert.SerializeObject(jsonBytes);
        }

        /// <summary>
        /// Get the list of web applications available to the user.
        /// </summary>
        /// <returns>return JSON </returns>
        private string GetWebApplication()
        {
            var jsonBytes = SPOperationHelper.GetWebApplication();

            return JsonConvert.SerializeObject(jsonBytes);
        }

        /// <summary>
        ///  Fills the datagrid with data from the given folder of the SP Library.
        /// </summary>
        /// <returns>return JSON </returns>
        private string GetFolderDataPreview()
        {
            string folderUrl = Request["folderUrl"];
            string getDataRecursive = Request["getDataRecursive"];
            string start = Request["start"];
            string limit = Request["limit"];

            DataTable dt = new SPListDataSource(GetDataSourceConfiguration(Request["webPartId"])).GetDataFromFolder(folderUrl, getDataRecursive);
            int rowCount = (dt != null ? dt.Rows.Count : 0);
            int startVal;
            int limitVal;

            if (int.TryParse(start, out startVal) && int.TryParse(limit, out limitVal))
            {
                //Apply pagination only if the limit is lower than the total records.
                if (limitVal < rowCount)
                {
                    dt = (GetPagedDataTable(dt, startVal, limitVal));
                }
            }

            List<string> headers = new List<string>();
            DataTable colMap = new DataTable();
            colMap.Columns.Add("HeaderName", typeof(string));
            colMap.Columns.Add("ColumnName", typeof(string));
            if (dt != null)
            {
                foreach (DataColumn dc in dt.Columns)
                {
                    headers.Add(dc.Caption);
                    DataRow dr = colMap.NewRow();
                    dr["HeaderName"] = dc.Caption;
                    dr["ColumnName"] = dc.ColumnName;
                    colMap.Rows.Add(dr);

                }
            }

            return string.Format("{{\"count\":\"{0}\",\"headers\":{1},\"data\":{2},\"headerColumnMapping\":{3}}}", rowCount, SerializeData(headers), (dt != null ? SerializeData(dt) : "[]"), SerializeData(colMap));
        }



        #region SPList Area

        /// <summary>
        /// Gets SPLists from site
        /// </summary>
        /// <param name="webPartId">Web part ID</param>
        /// <returns>SPLists from site</returns>
        private string GetSPLists(string webPartId)
        {
            SPListDataSource spListDataSource = new SPListDataSource(GetDataSourceConfiguration(webPartId));

            return JsonConvert.SerializeObject(spListDataSource.GetSPLists());
        }

        /// <summary>
        /// Gets SPListViews of SPLists
        /// </summary>
        /// <param name="webPartId">Web part ID</param>
        /// <returns>SPListViews of SPLists</returns>
        private string GetSPListViews(string webPartId)
        {
            var configurationInfo = JsonConvert.DeserializeObject<ConfigurationInfo>(Request["configuration"]);
            this.SaveConfiguration(webPartId, configurationInfo, Request["wizardStepNumber"]);
            SPListDataSource spListDataSource = new SPListDataSource(configurationInfo.DataSourceConfiguration);

            return JsonConvert.SerializeObject(spListDataSource.GetSPListViews());
        }

        /// <summary>
        /// Gets the query for a specific view and list
        /// </summary>
        /// <param name="webPartId">Web part ID</param>
        /// <param name="viewID">ViewId</param>
        /// <param name="listID">ListId</param>
        /// <returns>View query in JSON format</returns>
        public string GetSPListViewQuery(String webPartId, String viewID, String listID)
        {
            var configurationInfo = JsonConvert.DeserializeObject<ConfigurationInfo>(Request["configuration"]);
            this.SaveConfiguration(webPartId, configurationInfo, Request["wizardStepNumber"]);
            var spListDataSource = new SPListDataSource(configurationInfo.DataSourceConfiguration);

            return JsonConvert.SerializeObject(spListDataSource.GetViewQuery(viewID, listID));
        }

        /// <summary>
        /// Gets the sublist of the current list. Used for folder level navigation only.
        /// </summary>
        /// <param name="webPartId">Web part ID</param>
        /// <returns>SP Childrens list objects</returns>
        private string GetListFolders(string webPartId)
        {
            var configurationInfo = JsonConvert.DeserializeObject<ConfigurationInfo>(Request["configuration"]);
            this.SaveConfiguration(webPartId, configurationInfo, Request["wizardStepNumber"]);
            var spListDataSource = new SPListDataSource(configurationInfo.DataSourceConfiguration);

            return JsonConvert.SerializeObject(spListDataSource.GetWebFolder());
        }

        #endregion

        /// <summary>
        /// Gets sql component
        /// </summary>
        /// <param name="webPartID">Web part ID</param>
        /// <param name="methodName">Method name</param>
        /// <returns>Sql componnet</returns>
        private string GetSQLComponents(string webPartID, string methodName)
        {
            DataSourceConfiguration dataSourceConfiguration = GetDataSourceConfiguration(webPartID);
            SqlDataSourceBase sqlDataSource;
            switch (dataSourceConfiguration.Type)
            {
                case DataSourceType.MSSQL:
                    sqlDataSource = new MsSqlDataSource(dataSourceConfiguration);
                    break;
                case DataSourceType.Oracle:
                    sqlDataSource = new OracleDataSource(dataSourceConfiguration);
                    break;
                default:
                    throw new WeltetiaDataGridException(DataGridLocalizationHelper.Settings.GetLocalizedString("Exception_InvallidDataSource"));
            }

            IEnumerable<KeyValuePair<string, string>> result = null;
            switch (methodName)
            {
                case RequestMethods.GetSQLTables:
                    result = sqlDataSource.GetSQLTables();
                    break;
                case RequestMethods.GetSQLViews:
                    result = sqlDataSource.GetSQLViews();
                    break;
                default:
                    throw new WeltetiaDataGridException(DataGridLocalizationHelper.Settings.GetLocalizedString("Exception_InvallidDataSource"));
            }

            return JsonConvert.SerializeObject(result);
        }

        /// <summary>
        /// Gets sql Tables
        /// </summary>
        /// <param name="webPartID">Web part ID</param>
        /// <returns>Gets sql Tables</returns>
        private string GetSQLTables(string webPartID)
        {
            return this.GetSQLComponents(webPartID, RequestMethods.GetSQLTables);
        }

        /// <summary>
        /// Get SQL Views
        /// </summary>
        /// <param name="webPartID">Web part ID</param>
        /// <returns>Get SQL Views</returns>
        private string GetSQLViews(string webPartID)
        {
            return this.GetSQLComponents(webPartID, RequestMethods.GetSQLViews);
        }

        /// <summary>
        /// Get paginated data of datatable
        /// </summary>
        /// <param name="dt">Datatable.</param>
        /// <param name="start">The start index.</param>
        /// <param name="rowCount">The Row count per page.</param>
        /// <returns>Paginated data</returns>
        private DataTable GetPagedDataTable(DataTable dt, int start, int rowCount)
        {
            DataTable pagedData = dt.Clone();
            for (int i = start; i < start + rowCount && i < dt.Rows.Count; i++)
            {
                pagedData.ImportRow(dt.Rows[i]);
            }
            return pagedData;
        }

        /// <summary>
        /// Serializes the data to Json
        /// </summary>
        /// <param name="data">The data to serialize.</param>
        /// <returns>Json serialized data</returns>
        private string SerializeData(Object data)
        {
            return JsonConvert.SerializeObject(data, new JSONDateTimeJsonConverter());
        }
        #endregion
    }
}
