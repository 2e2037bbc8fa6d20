/*
 * Builds the JSON a client-side data grid needs: the row data, and a settings object that
 * describes its columns and features, plus helpers that keep a grid configuration in step with its
 * data source during the wizard steps. For row data, GetJSON adds dashboard and contextual filters
 * to the source configuration, fetches a DataTable, and applies any held-back filters to that
 * table. It then adds the two style columns, encodes the column names and serializes the result.
 * GetGridSettingJSON walks the column configurations in PositionFromLeft order and applies the
 * same EncodeName to column ids, so these ids match the data's field names.
 * UpdateColumnInformation keeps those configurations and positions in step with the source's
 * columns. The two public name fields are shared between ProcessConditionalFormatting, which
 * creates those columns, and GetGridSettingJSON, which declares them as string fields.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using Weltetia.Data.Sources;
using Weltetia.Data.Sources.Base;
using Weltetia.Data.Sources.Components;
using Weltetia.Data.Sources.Configuration;
using Weltetia.Data.Sources.Components.SPListHelpers;
using Newtonsoft.Json;
using Weltetia.DataGrid.Components;
using Weltetia.Data.Sources.Operations;
using Weltetia.Common.Utils;
using Weltetia.Common.Utils.Extension;
using WebRequestHandler = Weltetia.DataGrid.WebRequestHandler;
using Microsoft.SharePoint;

namespace Weltetia.DataGrid
{
    /// <summary>
    /// Static helper class containing common functionality for building grid data and grid settings as JSON.
    /// </summary>
    public static class DataGridBuilder
    {
        /// <summary>
        /// Name of the string column that ProcessConditionalFormatting adds to every result table;
        /// it holds the RowStyle text of the last row rule that matched that row.
        /// </summary>
        public static string ROW_CONDITIONAL_FORMATTING_COLUMN_NAME = "Row_Conditional_Styles";
        /// <summary>
        /// Name of the string column holding, per row, a JSON list of key/value pairs that maps
        /// each encoded column name to the style of its last matching cell rule.
        /// </summary>
        public static string CELL_CONDITIONAL_FORMATTING_COLUMN_NAME = "Cell_Conditional_Styles";

        /// <summary>
        /// Get JSONized data string based on configuration settings and data received
        /// </summary>
        internal static string GetJSON(string webPartID, DataGridConfiguration dataGridConfiguration, string consumedConnection, string weltetiaDashboardFilters, string consumedQuery)
        {
            // Resolves the source registered for the web part and delegates with isPreview false,
            // so caching settings and export settings stay as configured.
            IDataSource dataSource = DataSourceManager.GetDataSource(webPartID);
            return GetJSON(dataGridConfiguration,
                            dataSource,
                            consumedConnection,
                            weltetiaDashboardFilters,
                            consumedQuery,
                            false);
        }

        /// <summary>
        /// Preview path: replaces any existing top operation on the source configuration with a 10
        /// percent top value, and passes no consumed connection, dashboard filters or query string.
        /// </summary>
        internal static string GetPreviewJSON(string webPartdID, DataGridConfiguration dataGridConfiguration)
        {
            IDataSource dataSource = DataSourceManager.GetDataSource(webPartdID);
            dataSource.Configuration.TopOperation = new TopValueOperation();
            dataSource.Configuration.TopOperation.TopFormat = TopValueFormat.Percentage;
            dataSource.Configuration.TopOperation.TopValue = 10;
            return GetJSON(dataGridConfiguration,dataSource,null,null,null,true);
        }

        /// <summary>
        /// Get JSONized data string based on configuration settings and data received
        /// </summary>
        internal static string GetJSON(DataGridConfiguration dataGridConfiguration, IDataSource dataSource, string consumedConnection, string weltetiaDashboardFilters, string consumedQuery, bool isPreview)
        {
            // Preview requests turn AllowCaching off on the source configuration before any data
            // is fetched.
            if (isPreview)
                dataSource.Configuration.AllowCaching = false;

            // Guarantees a list exists so the dashboard and contextual filters below can be
            // appended without a null check.
            if (dataSource.Configuration.FilterOperations == null)
                dataSource.Configuration.FilterOperations = new List<FilterOperation>();        

            // Dashboard filters arrive as a JSON array; each entry carries a filter and a flag
            // that picks where that filter is applied.
            List<ConsumedWeltetiaDashboardFilters> consumedWeltetiaFilters = new List<ConsumedWeltetiaDashboardFilters>();
            List<FilterOperation> applyOnGridFilters = new List<FilterOperation>();
            if (!string.IsNullOrEmpty(weltetiaDashboardFilters))
            {
                consumedWeltetiaFilters = JsonConvert.DeserializeObject<List<ConsumedWeltetiaDashboardFilters>>(weltetiaDashboardFilters);
                foreach (ConsumedWeltetiaDashboardFilters consumedFilter in consumedWeltetiaFilters)
                {
                    // Flagged filters are held back and run later against the already fetched
                    // DataTable; the others join the source's own filters and so take part in the
                    // query itself.
                    if (consumedFilter.applyFilterOnRenderedField)
                    {
                        applyOnGridFilters.Add(consumedFilter.filter);
                    }
                    else
                    {
                        dataSource.Configuration.FilterOperations.Add(consumedFilter.filter);
                    }
                }
            }

            // Each contextual filter is appended as an AND condition on top of any filters already
            // in the source configuration.
            if (dataGridConfiguration.ContextualFilters != null
                && dataGridConfiguration.ContextualFilters.Count > 0)
            {
                // The query string JSON is parsed only when present; with no consumed query every
                // TextQueryString filter is skipped.
                List<QueryStringParameter> queryStringParameters = null;
                if (string.IsNullOrEmpty(consumedQuery) == false)
                    queryStringParameters = JsonConvert.DeserializeObject<List<QueryStringParameter>>(consumedQuery);

                foreach (ContextualFilter contextualFilter in dataGridConfiguration.ContextualFilters)
                {
                    // Only the three listed types add a filter; any other ContextualFilterType
                    // adds nothing.
                    switch (contextualFilter.Type)
                    {
                        // Equality filter on the column with an empty value and "currentuser" as
                        // the last argument.
                        case ContextualFilterType.CurrentUser:
                            dataSource.Configuration.FilterOperations.Add(new FilterOperation(contextualFilter.ColumnName, FilterOperationType.Equal, LogicalType.AND, FilterType.Static, string.Empty, "currentuser"));
                            break;
                        case ContextualFilterType.CurrentUserProperty:
                            // Looks up the configured property for the login name of the current
                            // SharePoint user, so this case depends on SPContext.Current being
                            // available in the request.
                            dataSource.Configuration.FilterOperations.Add(new FilterOperation(contextualFilter.ColumnName, FilterOperationType.Equal, LogicalType.AND, FilterType.Static, SharePointUtils.GetUserProperty(SPContext.Current.Web.CurrentUser.LoginName, contextualFilter.UserPropertyToRetrieve), "Text"));
                            break;
                        case ContextualFilterType.TextQueryString:
                            if (queryStringParameters != null)
                            {
                                // Parameter names are matched with string.Equals, which is
                                // case-sensitive, and only the first match is used; no match adds
                                // no filter.
                                QueryStringParameter queryStringValue = queryStringParameters.FirstOrDefault(x => x.parameter.Equals(contextualFilter.QueryStringParameterName));
                                if (queryStringValue != null)
                                {
                                    // Without a delimiter the whole value becomes one Equal
                                    // filter; with one, the value is split into an IN list and
                                    // empty parts are dropped, e.g. "a;b;;c" with ";" gives a, b
                                    // and c.
                                    if (string.IsNullOrEmpty(contextualFilter.QueryStringValuesDelimiter))
                                        dataSource.Configuration.FilterOperations.Add(new FilterOperation(contextualFilter.ColumnName, FilterOperationType.Equal, LogicalType.AND, FilterType.Static, queryStringValue.value, "text"));
                                    else
                                        dataSource.Configuration.FilterOperations.Add(new FilterOperation(contextualFilter.ColumnName, FilterOperationType.IN, LogicalType.AND, FilterType.Static, queryStringValue.value.Split(new string[] { contextualFilter.QueryStringValuesDelimiter }, StringSplitOptions.RemoveEmptyEntries).ToList(), "text"));
                                }
                            }
                            break;
                    }
                }
            }

            // Fetches the table with every source-level filter gathered above, passing the
            // consumed connection resolved by ConsumedConnectionHelper.
            DataTable data = dataSource.GetData(ConsumedConnectionHelper.GetConsumedConnection(consumedConnection));
            if (applyOnGridFilters.Count > 0)
            {
                // A TableData configuration that reuses the source's unique key but carries only
                // the held-back filters, so DataTableSource filters the fetched table in memory.
                DataSourceConfiguration configuration = new DataSourceConfiguration(DataSourceType.TableData, dataSource.Configuration.DataSourceUniqueKey);
                configuration.FilterOperations = new List<FilterOperation>();
                foreach (FilterOperation filter in applyOnGridFilters)
                {
                    configuration.FilterOperations.Add(filter);
                }

                data = new DataTableSource(configuration, data).GetData(null);
            }

            // The two checks run after the in-memory filters, so held-back filters that remove
            // every row raise the no-records exception rather than returning an empty grid.
            if (data == null)
            {
                throw new WeltetiaDataGridNoDataToDisplayException();
            }

            if (data.Rows.Count == 0)
            {
                throw new WeltetiaDataGridNoRecordsFoundException();
            }

            // Runs before the columns are renamed, because the rule conditions are built against
            // the original column names; the cell-style keys it writes already use encoded names.
            ProcessConditionalFormatting(data , dataGridConfiguration);

            for (int i = 0; i < data.Columns.Count; i++)
            {
                // Every column, including the two style columns, is renamed with EncodeName, the
                // same encoding GetGridSettingJSON applies to column ids.
                data.Columns[i].ColumnName = data.Columns[i].ColumnName.EncodeName();
            }

            // Json.NET writes a DataTable as an array of row objects keyed by the now encoded
            // column names.
            return JsonConvert.SerializeObject(data);
        }

        /// <summary>
        /// Builds a composite format string in the order prefix, digit pattern, optional decimals,
        /// suffix; with no settings the default keeps up to two decimals. E.g. separator on,
        /// RoundNumber 2 and no prefix or suffix give "{0: #,##.##}".
        /// </summary>
        internal static string GetNumberFormattingString(NumberFormatting numberFormatting)
        {
            if (numberFormatting == null)
                return "{0: #.##}";

            StringBuilder formatting = new StringBuilder();

            // Prefix and suffix go through escaping so characters such as # or % are written as
            // literal text instead of acting as format specifiers.
            if (!string.IsNullOrEmpty(numberFormatting.NumberPrefix))
                formatting.Append(EscapeNumberPrefixSuffixSpecialCharacter(numberFormatting.NumberPrefix));

            if (numberFormatting.NumberSeparator != null
                && numberFormatting.NumberSeparator.IsNumberSeparatorEnabled == true)
            {
                formatting.Append("#,##");
            }
            else
            {
                formatting.Append('#');
            }

            // RoundNumber sets how many optional decimal places follow, e.g. 3 appends ".###";
            // zero or less leaves no decimal part.
            if (numberFormatting.RoundNumber > 0)
                formatting.Append('.').Append('#', (int)numberFormatting.RoundNumber);

            if (!string.IsNullOrEmpty(numberFormatting.NumberSuffix))
                formatting.Append(EscapeNumberPrefixSuffixSpecialCharacter(numberFormatting.NumberSuffix));

            if (formatting.Length > 0)
                return string.Format("{{0: {0}}}", formatting.ToString());

            return string.Empty;
        }

        /// <summary>
        /// Update source configuration with new values
        /// </summary>
        internal static DataSourceConfiguration UpdateDataSourceConfiguration(WebRequestHandler.DataGridWizardStep? step, 
                                                                              string webPartID,
                                                                              DataSourceConfiguration sourceConfiguration)
        {
            // Only the Grouping step with group values present changes anything, and
            // GroupOperation is read here without a check, so it is expected to be set. Any group
            // value without a display name takes the caption of the source column whose name
            // matches exactly, or its own column name when no column matches.
            if (step == WebRequestHandler.DataGridWizardStep.Grouping && sourceConfiguration.GroupOperation.GroupValues != null)
            {
                    IEnumerable<DataColumn> columns =
                        DataSourceManager.GetDataSource(webPartID).GetAllColumns();
                    for (int i = 0; i < sourceConfiguration.GroupOperation.GroupValues.Count; i++)
                    {
                        if (string.IsNullOrEmpty(sourceConfiguration.GroupOperation.GroupValues[i].DisplayName))
                        {
                            DataColumn correspondingColumn = columns.FirstOrDefault(col => col.ColumnName.Equals(sourceConfiguration.GroupOperation.GroupValues[i].ColumnName));
                            if (correspondingColumn == null)
                                sourceConfiguration.GroupOperation.GroupValues[i].DisplayName =
                                    sourceConfiguration.GroupOperation.GroupValues[i].ColumnName;
                            else
                                sourceConfiguration.GroupOperation.GroupValues[i].DisplayName = correspondingColumn.Caption;
                        }
                    }
            }

            return sourceConfiguration;
        }

        /// <summary>
        /// Update column configurations
        /// </summary>
        internal static DataGridConfiguration UpdateColumnInformation(WebRequestHandler.DataGridWizardStep? step,
                                                                      IDataSource dataSource, 
                                                                      DataGridConfiguration gridConfiguration)
        {
            // Clean and add an entry for each column
            IEnumerable<DataColumn> resultFields;

            // In the DataSource step with no selected fields the grid shows every source column;
            // otherwise it shows the columns returned for a default preview configuration.
            DataSourceConfiguration sConfig = dataSource.Configuration;
            if (step == WebRequestHandler.DataGridWizardStep.DataSource && (sConfig.SelectedFields == null || sConfig.SelectedFields.Count == 0))
                resultFields = dataSource.GetAllColumns();
            else
            {
                DataPreviewConfiguration dataPreviewConfiguration = new DataPreviewConfiguration();
                resultFields = dataSource.GetColumnsToView(dataPreviewConfiguration);



                // Keep any hidden props over initial dataColumns
                // We need to add them in order to be available for client side also
                var allFields = dataSource.GetAllColumns().ToList();
                // The view columns are enriched with the extended properties of the matching full
                // column, so flags such as richtext are still present further down and for the
                // client.
                foreach (var col in resultFields)
                {
                    var correspondingColumn = allFields.Where(ii => ii.ColumnName == col.ColumnName).FirstOrDefault();
                    if (correspondingColumn != null)
                    {
                        foreach (System.Collections.DictionaryEntry key in correspondingColumn.ExtendedProperties)
                            col.ExtendedProperties.Add(key.Key, key.Value);
                    }
                }
            }

            // Configurations are keyed by the raw column name; entries whose column no longer
            // appears in the result are removed before the update.
            if (gridConfiguration.ColumnConfigurations == null)
                gridConfiguration.ColumnConfigurations = new Dictionary<string, ColumnConfiguration>();

            // Delete existing now obsolete configurations
            foreach (string key in gridConfiguration.ColumnConfigurations.Keys.Where(key => !resultFields.Any(x => x.ColumnName.Equals(key))).ToList())
            {
                gridConfiguration.ColumnConfigurations.Remove(key);
            }

            // Update or add new keys        
            if (resultFields != null)
                foreach (DataColumn column in resultFields)
                {
                    // A column is HTML-encoded unless it carries a richtext property set to true;
                    // with no such property it is encoded.
                    bool columnEncoded = column.ExtendedProperties.ContainsKey("richtext")
                                             ? !(bool) column.ExtendedProperties["richtext"]
                                             : true;

                    // An existing entry keeps its position and other settings; only the encoding
                    // flag, a non-empty changed caption (stored HTML-encoded) and the simplified
                    // data type are refreshed.
                    if (gridConfiguration.ColumnConfigurations.ContainsKey(column.ColumnName))
                    {
                        // Update column settings
                        gridConfiguration.ColumnConfigurations[column.ColumnName].IsEncoded = columnEncoded;
                        if (!gridConfiguration.ColumnConfigurations[column.ColumnName].ColumnCaption.Equals(column.Caption) && !string.IsNullOrEmpty(column.Caption))
                            gridConfiguration.ColumnConfigurations[column.ColumnName].ColumnCaption =
                                column.Caption.HtmlEncode();

                        string type = column.GetSimplifiedColumnType();
                        if (!type.Equals(gridConfiguration.ColumnConfigurations[column.ColumnName].DataType))
                            gridConfiguration.ColumnConfigurations[column.ColumnName].DataType = type;
                    }
                    else
                    {
                        // A new entry is appended at position Count + 1, and its caption falls
                        // back to the column name when empty. Columns whose name contains
                        // "Attachment" or equals "LinkFilename" get false as the fourth argument;
                        // all others get true.
                        if (column.ColumnName.Contains("Attachment") || column.ColumnName.Equals("LinkFilename"))
                        {
                            gridConfiguration.ColumnConfigurations.Add(column.ColumnName,
                                                                       new ColumnConfiguration(
                                                                           gridConfiguration.ColumnConfigurations.Count +
                                                                           1,
                                                                           (column.Caption.NullIfEmpty() ??
                                                                            column.ColumnName).HtmlEncode(),
                                                                           column.GetSimplifiedColumnType(),
                                                                           false,
                                                                           columnEncoded));
                        }
                        else
                        {
                            gridConfiguration.ColumnConfigurations.Add(column.ColumnName,
                                                                       new ColumnConfiguration(
                                                                           gridConfiguration.ColumnConfigurations.Count +
                                                                           1,
                                                                           (column.Caption.NullIfEmpty() ??
                                                                            column.ColumnName).HtmlEncode(),
                                                                           column.GetSimplifiedColumnType(),
                                                                           true,
                                                                           columnEncoded));
                        }
                    }

                    // Set datetime columns display format
                    gridConfiguration.ColumnConfigurations[column.ColumnName].DateDisplayFormat = gridConfiguration.DefaultDateDisplayFormat;
                }

            // Update column positions
            // In the grouping step group-by columns come first, then pivot columns, then group values
            int currentPosition = 0;
            // Grouping layout: the group-by columns take positions 1..n in their configured order,
            // and a group-by column with no configuration leaves its slot unused. With pivot
            // columns, each remaining result column then takes the next position in result order.
            // Group values follow after that.
            if (step == WebRequestHandler.DataGridWizardStep.Grouping && dataSource.Configuration.GroupOperation != null)
            {
                // Column by which is grouped will be always positioned on beginning
                while (currentPosition != dataSource.Configuration.GroupOperation.GroupByColumns.Count)
                {
                    if (gridConfiguration.ColumnConfigurations.ContainsKey(dataSource.Configuration.GroupOperation.GroupByColumns[currentPosition].ColumnName))
                        gridConfiguration.ColumnConfigurations[dataSource.Configuration.GroupOperation.GroupByColumns[currentPosition].ColumnName].PositionFromLeft = currentPosition + 1;
                    currentPosition++;
                }

                // Next update pivot columns
                // Pivot columns are variable data checks type of these columns are created from pivot operation 
                if (dataSource.Configuration.GroupOperation.PivotColumns.Count > 0)
                {
                    foreach (var column in resultFields)
                    {
                        if (!dataSource.Configuration.GroupOperation.GroupByColumns.Any(x =>x.ColumnName.Equals(column.ColumnName)))
                            gridConfiguration.ColumnConfigurations[column.ColumnName].PositionFromLeft = ++currentPosition;
                    }
                }

                // Finally update group value columns
                currentPosition++;
                // The increment is outside the if, so a group value without a configuration still
                // uses up a position. E.g. 2 group-by columns, no pivot and 2 values give
                // positions 1, 2, 3, 4.
                for (int index = 0; index < dataSource.Configuration.GroupOperation.GroupValues.Count; index++)
                {
                    if (gridConfiguration.ColumnConfigurations.ContainsKey(dataSource.Configuration.GroupOperation.GroupValues[index].ColumnName))
                        gridConfiguration.ColumnConfigurations[dataSource.Configuration.GroupOperation.GroupValues[index].ColumnName].PositionFromLeft = currentPosition;
                        currentPosition++;
                }
            }
            else
            {
                // Outside grouping, positions are renumbered 1..N by their current order, which
                // closes the gaps that removed columns leave behind; OrderBy is stable, so tied
                // positions keep dictionary order.
                var sortedColumns = gridConfiguration.ColumnConfigurations.OrderBy(col => col.Value.PositionFromLeft).ToList();
                currentPosition = 1;
                for (; currentPosition <= sortedColumns.Count; currentPosition++)
                {
                    sortedColumns[currentPosition - 1].Value.PositionFromLeft = currentPosition;
                }
            }

            return gridConfiguration;
        }

        /// <summary>
        /// Pushes the default date format onto every column configuration, but only when a default
        /// is set; an empty default leaves each column's own format in place.
        /// </summary>
        internal static DataGridConfiguration UpdateDefaultSettings(DataGridConfiguration gridConfiguration)
        {
            // Apply default settings
            if (!string.IsNullOrEmpty(gridConfiguration.DefaultDateDisplayFormat))
            {
                foreach (var col in gridConfiguration.ColumnConfigurations.Keys)
                {
                    gridConfiguration.ColumnConfigurations[col].DateDisplayFormat = gridConfiguration.DefaultDateDisplayFormat;
                }
            }

            return gridConfiguration;
        }  

        /// <summary>
        /// Returns the settings JSON for the client grid, built from column metadata in
        /// PositionFromLeft order. The serialized object includes aggregation functions, grouped
        /// columns (display names matched case-insensitively), per-column CellFormatting with '#'
        /// escaped, feature flags, paging and filter settings, and the element ids and width passed
        /// in. Export settings are null for a preview.
        /// </summary>
        internal static string GetGridSettingJSON(IDataSource dataSource, DataGridConfiguration gridConfiguration, string gridURL, string dataGridPanelID, string lblMessageID, bool isPreview, string width)
        {
            var gridColumnSettings = gridConfiguration.ColumnConfigurations.OrderBy(column => column.Value.PositionFromLeft).ToList();

            // Unique column types
            Dictionary<string, ColumnTypeResponse> columnDataType = new Dictionary<string, ColumnTypeResponse>();

            List<ColumnData> columns = new List<ColumnData>();

            // Edit column options
            // Edit ability is possible only if source is SPList, crud operations are enabled and we are in non aggregate mode
            if (dataSource.Configuration.Type == DataSourceType.SPList && gridConfiguration.AllowEditRecord && !dataSource.Configuration.IsGroupingEnabled() && !dataSource.Configuration.IsPivotingEnabled() && !dataSource.Configuration.IsAggregateOnly() && !isPreview)
            {
                string editPageURL = new SPObjects(dataSource.Configuration.SPListConfiguration).SPWeb.Lists[new Guid(dataSource.Configuration.SPListConfiguration.ListId)].DefaultEditFormUrl;

                columnDataType.Add("ID", new ColumnTypeResponse("string"));
                columns.Add(new ColumnData("ID", "", "&nbsp;", 35, false, false, false,"<a target='_blank' href='" + editPageURL + "?ID=#:ID#'>Edit</a>"));
            }

            List<string> checkboxColumns = new List<string>();
            // Client template for checkbox fields; --col-- is replaced by the encoded column id,
            // e.g. for Done it shows Yes when Done equals '1' and No otherwise.
            string checkBoxSettingsTemplate = "#if (--col-- === '1') {# Yes #} else {# No #}#";

            if (dataSource.Configuration.Type == DataSourceType.SPList)
            {
                // Checkbox columns are found on a fresh SPListDataSource over the same
                // configuration through the "checkbox" extended property, and their names are
                // encoded so they compare with the encoded column ids below.
                IEnumerable<DataColumn> checkboxFields = new SPListDataSource(dataSource.Configuration).GetAllColumns().Where(c => c.ExtendedProperties.ContainsKey("checkbox"));
                if (checkboxFields.Count() > 0)
                {
                    IEnumerable<string> checkboxFieldNames = checkboxFields.Select(i => i.ColumnName.EncodeName());
                    checkboxColumns.AddRange(checkboxFieldNames);
                }
            }

            foreach (var column in gridColumnSettings)
            {
                // ID never becomes a regular column; it appears only as the edit link column added
                // above.
                if (column.Key == "ID") continue;

                string columnId = column.Key;

                // In case of pivot operation grid has reserved columns with name "0" and "1", so these values will get override here
                if (dataSource.Configuration.IsPivotingEnabled())
                {
                    if (columnId == "0")
                    {
                        columnId = "No";
                        column.Value.DisplayName = "No";
                    }
                    else if (columnId == "1")
                    {
                        columnId = "Yes";
                        column.Value.DisplayName = "Yes";
                    }
                    else
                    {
                        columnId = column.Key.EncodeName();
                    }
                }
                else
                {
                    columnId = column.Key.EncodeName();
                }


                // Skip applying default template if checkboxTemplate is defined
                if (!checkboxColumns.Contains(columnId))
                {
                    columnDataType.Add(columnId, new ColumnTypeResponse(column.Value.DataType));
                    columns.Add(new ColumnData(columnId, column.Value.ColumnDisplayFormat, column.Value.DisplayName, column.Value.ColumnWidth, column.Value.IsFreezeColumn, column.Value.IsEncoded, column.Value.IsLargeText));
                }
                else
                {
                    columnDataType.Add(columnId, new ColumnTypeResponse(column.Value.DataType));
                    columns.Add(new ColumnData(columnId, column.Value.ColumnDisplayFormat, column.Value.DisplayName, column.Value.ColumnWidth, column.Value.IsFreezeColumn, column.Value.IsEncoded, column.Value.IsLargeText, checkBoxSettingsTemplate.Replace("--col--", columnId)));
                }
            }

            // Declares the two style columns added by ProcessConditionalFormatting as string
            // fields, so they appear in the client data model although they have no column entry.
            columnDataType.Add(ROW_CONDITIONAL_FORMATTING_COLUMN_NAME, new ColumnTypeResponse("string"));
            columnDataType.Add(CELL_CONDITIONAL_FORMATTING_COLUMN_NAME, new ColumnTypeResponse("string"));

            // Maps each aggregate function to its localized common name, which the settings object
            // lowercases; the Select calls that use it run lazily during serialization.
            Func<GroupByFunctions,string> aggregationFunctionNameConverter = delegate(GroupByFunctions aggrCase)
            {
                switch (aggrCase)
                {
                    case GroupByFunctions.Average:
                        return DataGridLocalizationHelper.Settings.GetLocalizedCommonString("Function_Average");
                    case GroupByFunctions.Sum:
                        return DataGridLocalizationHelper.Settings.GetLocalizedCommonString("Function_Sum");
                    case GroupByFunctions.Count:
                        return DataGridLocalizationHelper.Settings.GetLocalizedCommonString("Function_Count");
                    case GroupByFunctions.Min:
                        return DataGridLocalizationHelper.Settings.GetLocalizedCommonString("Function_Min");
                    case GroupByFunctions.Max:
                        return DataGridLocalizationHelper.Settings.GetLocalizedCommonString("Function_Max");
                    default:
                        // Any function value outside the five handled cases stops serialization
                        // with a localized data grid exception.
                        throw new WeltetiaDataGridException(DataGridLocalizationHelper.Settings.GetLocalizedString("Exception_AggregateFunctionNotRecognized"));

                }
            };

            // Data to with date for grid setup
            return JsonConvert.SerializeObject(
                new
                {
                    aggregationFunctions = gridConfiguration.AggregationSettings != null && gridConfiguration.AggregationSettings.GridGroupByOperations != null ? gridConfiguration.AggregationSettings.GridGroupByOperations.GroupValues.Select(valueColumn => new { column = valueColumn.ColumnName.EncodeName(), aggFunc = aggregationFunctionNameConverter(valueColumn.GroupByFunction).ToLowerInvariant() }) : null,
                    groupedByColumns = gridConfiguration.AggregationSettings != null && gridConfiguration.AggregationSettings.GridGroupByOperations != null ? gridConfiguration.AggregationSettings.GridGroupByOperations.GroupByColumns.Select(groupByColumn => new { column = groupByColumn.ColumnName.EncodeName(), displayName = gridConfiguration.ColumnConfigurations.First(x => x.Key.Equals(groupByColumn.ColumnName, StringComparison.OrdinalIgnoreCase)).Value.DisplayName }) : null,
                    conditionalFormatting = gridConfiguration.ColumnConfigurations != null && gridConfiguration.ColumnConfigurations.Count > 0 ? gridConfiguration.ColumnConfigurations.Where(gridColumn => gridColumn.Value.CellFormatting != null).Select(gridColumn => new { column = gridColumn.Key.EncodeName(), format = gridColumn.Value.CellFormatting.ToString().Replace("#","\\\\#") }) : null,
                    culture = gridConfiguration.CultureCode,
                    gridFilterSettings = gridConfiguration.GridFilterSettings,
                    enableGroupingColumn = gridConfiguration.IsGridGroupingEnabled,
                    isDefaultCollapsed = gridConfiguration.AggregationSettings != null && gridConfiguration.AggregationSettings.GridGroupByOperations != null ? gridConfiguration.AggregationSettings.IsDefaultCollapsed : false,
                    allowSorting = gridConfiguration.IsGridSortingEnabled,
                    gridPaging = gridConfiguration.PagingSetting,
                    exportSettings = isPreview ? null : gridConfiguration.ExportSettings,
                    columnWidthResize = gridConfiguration.AllowColumnWidthResize,
                    columnReorder = gridConfiguration.AllowColumnReOrder,
                    columnDataType = columnDataType,
                    columns = columns,

                    // Addiotional
                    gridURL = gridURL,
                    panelID = dataGridPanelID,
                    messageLabelID = lblMessageID,
                    width = width
                });
        }

        /// <summary>
        /// Adds fresh style columns to the table and fills them from the configured rules. Dropping
        /// and re-adding each column first means every row starts with DBNull rather than any value
        /// the source supplied under those names.
        /// </summary>
        private static void ProcessConditionalFormatting(DataTable data, DataGridConfiguration dataGridConfiguration)
        {
            if (data.Columns.Contains(ROW_CONDITIONAL_FORMATTING_COLUMN_NAME))
                data.Columns.Remove(ROW_CONDITIONAL_FORMATTING_COLUMN_NAME);
            data.Columns.Add(ROW_CONDITIONAL_FORMATTING_COLUMN_NAME, typeof(string));

            if (data.Columns.Contains(CELL_CONDITIONAL_FORMATTING_COLUMN_NAME))
                data.Columns.Remove(CELL_CONDITIONAL_FORMATTING_COLUMN_NAME);
            data.Columns.Add(CELL_CONDITIONAL_FORMATTING_COLUMN_NAME, typeof(string));            

            // This table source serves only to turn filter conditions into expression strings for
            // DataTable.Select over the same table.
            DataTableSource dataTableSource = new DataTableSource(new DataSourceConfiguration(DataSourceType.TableData, string.Empty), data);
            if (dataGridConfiguration.RowConditionalFormattings != null && dataGridConfiguration.RowConditionalFormattings.Count > 0)
            {
                // Row rules run in list order and each match overwrites the row's style, so the
                // last matching rule wins.
                foreach (RowConditionalFormatting rowStyle in dataGridConfiguration.RowConditionalFormattings)
                {
                    string filter = dataTableSource.BuildFilterQueryFromFilterConditions(rowStyle.Conditions);
                    string status = rowStyle.RowStyle.ToString();
                    foreach (DataRow row in data.Select(filter))
                    {
                        row[ROW_CONDITIONAL_FORMATTING_COLUMN_NAME] = status;
                    }
                }
            }

            // Cell rules are stored per row as a JSON list of key/value pairs keyed by encoded
            // column name, which matches the column names after GetJSON renames them.
            foreach (string columnName in dataGridConfiguration.ColumnConfigurations.Keys)
            {
                if (dataGridConfiguration.ColumnConfigurations[columnName].ConditionalFormattings != null && dataGridConfiguration.ColumnConfigurations[columnName].ConditionalFormattings.Count > 0)
                {
                    string encodedNameColumn = columnName.EncodeName();
                    foreach (ColumnConditionalFormating columnStyle in dataGridConfiguration.ColumnConfigurations[columnName].ConditionalFormattings)
                    {
                        string filter = dataTableSource.BuildFilterQueryFromFilterConditions(new List<FilterOperation>() { columnStyle.Condition });
                        string status = columnStyle.Style.ToString();
                        foreach (DataRow row in data.Select(filter))
                        {
                            IList<KeyValuePair<string, string>> cellStyles;
                            // The first matching rule in a row starts a new list; later matches
                            // read back and extend the JSON stored so far.
                            if (row[CELL_CONDITIONAL_FORMATTING_COLUMN_NAME] == System.DBNull.Value || row[CELL_CONDITIONAL_FORMATTING_COLUMN_NAME] == null)
                                cellStyles = new List<KeyValuePair<string, string>>();
                            else
                                cellStyles = JsonConvert.DeserializeObject<List<KeyValuePair<string, string>>>(row[CELL_CONDITIONAL_FORMATTING_COLUMN_NAME].ToString());

                            // Any earlier style for the same column is removed before the new one
                            // is appended, so each column keeps one entry holding its last
                            // matching rule. E.g. Red then Green rules on Amount leave only Amount
                            // paired with Green.
                            cellStyles = cellStyles.DeleteElementByKey<string, string>(encodedNameColumn);
                            cellStyles.Add(new KeyValuePair<string, string>(encodedNameColumn, status));

                            row[CELL_CONDITIONAL_FORMATTING_COLUMN_NAME] = JsonConvert.SerializeObject(cellStyles);
                        }
                    }

                }
            }
        }

        /// <summary>
        /// Prefixes every occurrence of each listed character with three backslashes. The backslash
        /// is handled first, so backslashes added for the later characters are not escaped again;
        /// e.g. "%" becomes three backslashes followed by %.
        /// </summary>
        private static string EscapeNumberPrefixSuffixSpecialCharacter(string formatting)
        {
            foreach (string specialCharacter in new string[] { "\\", "#", ",", ".", "$", "%", "\"" })
            {
                formatting = formatting.Replace(specialCharacter, string.Format("\\\\\\{0}", specialCharacter));
            }

            return formatting;
        }
    }
}
