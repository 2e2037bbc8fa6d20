using Weltetia.Common.Utils;
using Weltetia.Common.Utils.Extension;
using Weltetia.Data.Sources.Components;
using Weltetia.Localization;
using Weltetia.Data.Sources.Configuration;
using Weltetia.Data.Sources.Operations;
using Weltetia.Data.Sources.Operations.FilterQueryOperations;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace Weltetia.Data.Sources.Base
{
    public class DataPreviewConfiguration
    {
        public const int PREVIEW_DATA_LIMIT = 10;

        public bool IncludeFilters { get; set; }
        public bool IncludeSelectedFieldsOnly { get; set; }
        public bool IncludeGrouping { get; set; }
        public bool IncludeSorting { get; set; }
        public bool IncludeTopOperation { get; set; }
        public bool IncludeNumberFormat { get; set; }

        public DataPreviewConfiguration()
        {
            IncludeFilters = true;
            IncludeSelectedFieldsOnly = true;
            IncludeGrouping = true;
            IncludeSorting = true;
            IncludeTopOperation = true;
            IncludeNumberFormat = true;
        }
        public DataPreviewConfiguration(bool includeFilters, bool includeSelectedFieldsOnly, bool includeGrouping,
            bool includeSorting, bool includeTopOperation, bool includeNumberFormat)
        {
            IncludeFilters = includeFilters;
            IncludeSelectedFieldsOnly = includeSelectedFieldsOnly;
            IncludeGrouping = includeGrouping;
            IncludeSorting = includeSorting;
            IncludeTopOperation = includeTopOperation;
            IncludeNumberFormat = includeNumberFormat;
        }
    }

    /// <summary>
    /// This class represents a data source that was supported by Weltetia.
    /// </summary>
    public abstract class DataSourceBase : IDataSource
    {
        public DataSourceConfiguration Configuration { get; protected set; }
        protected string CacheKey
        {
            get { return Configuration.DataSourceUniqueKey; }
        }

        protected const int SUGGESTION_LIMIT = 500;

        /// <summary>
        /// This field represents the filter query operation provider for this data source
        /// </summary>
        protected abstract FilterQueryOperationsBase FilterQueryOperationProvider { get; }

        /// <summary>
        /// This is the base constructor for DataSourceBase
        /// </summary>
        /// <param name="configuration">The set of properties that is used to configure this data source</param>
        protected DataSourceBase(DataSourceConfiguration configuration)
        {
            Configuration = configuration;
        }
        #region Public Methods

        /// <summary>
        /// This method retrieve the data set from cache, if data set is not present in the cache or caching is not configured for this data source, 
        /// then this method fetches data and does all operations like grouping, sorting, filtering. Once the data set is ready, this method 
        /// push the data set to cache.
        /// </summary>
        /// <param name="consumedConnection">List of consumed connection information. This is required for updating condition of type connected field</param>
        /// <returns>Returns the data set</returns>
        public DataTable GetData(IList<ConsumedConnectionInformation> consumedConnection)
        {
            DataTable outputTable;

            if (Configuration.AllowCaching && CacheManager.Current.Contains(CacheKey))
            {
                outputTable = CacheManager.Current.Get(CacheKey).Copy();
                for (int i = 0; i < outputTable.Columns.Count; i++)
                {
                    outputTable.Columns[i].ColumnName = outputTable.Columns[i].ColumnName.DecodeName();
                }
            }
            else
            {
                outputTable = GetDataFromStorage(new DataPreviewConfiguration(), consumedConnection);

                if (Configuration.AllowCaching && Configuration.CacheDurationInMinutes > 0)
                {
                    CacheManager.Current.AddToCache(CacheKey, outputTable, Configuration.CacheDurationInMinutes);
                }

            }

            return outputTable;
        }

        /// <summary>
        /// This method retrieves the data set partially since it's not fetching the data from cache, caching should be disabled when 
        /// using this method.
        /// </summary>
        /// <param name="previewConfiguration">The DataPreviewConfiguration object to indicate what functionality should be preformed after fetching data</param>
        /// <returns></returns>
        public DataTable GetPreviewData(DataPreviewConfiguration previewConfiguration)
        {
            return GetDataFromStorage(previewConfiguration, consumedConnection: null);
        }

        /// <summary>
        /// This method returns all the columns that are available in the data set
        /// </summary>
        /// <returns></returns>
        public abstract IEnumerable<DataColumn> GetAllColumns();

        /// <summary>
        /// This method returns the columns that are require to view.
        /// </summary>
        /// <param name="previewConfiguration">The DataPreviewConfiguration object to indicate what functionality should be preformed before fetching columns</param>
        /// <returns>Return the columns</returns>
        public abstract IEnumerable<DataColumn> GetColumnsToView(DataPreviewConfiguration previewConfiguration);

        /// <summary>
        /// This method returns the distinct values for a given column name
        /// </summary>
        /// <param name="fieldName">Name of the column for which the distinct values should be returned</param>
        /// <returns>Return list of distinct values</returns>
        public abstract IList<string> GetSuggestions(string fieldName);

        /// <summary>
        /// This method returns the distinct values of a type given in type for a given column name
        /// </summary>
        /// <param name="fieldName">Name of the column for which the distinct values should be returned</param>
        /// <returns>Return list of distinct values</returns>
        public abstract IList<T> GetDistinctValues<T>(string fieldName);
        /// <summary>
        /// This method returns the data column peeks for a column
        /// </summary>
        /// <param name="fieldName">name of the column for which the peek values are required</param>
        /// <returns></returns>
        public virtual DataColumnPeaks GetDataColumnPeaks(string fieldName)
        {
            DataColumnPeaks numberColumnPeakValues = new DataColumnPeaks();
            DataTable dt = GetDataFromStorage(new DataPreviewConfiguration(), null);
            if (dt != null && dt.Columns.Contains(fieldName))
            {
                List<double> minMax = dt.GetMinMaxValue(fieldName);
                numberColumnPeakValues.Min = minMax[0];
                numberColumnPeakValues.Max = minMax[1];
            }
            return numberColumnPeakValues;
        }
        #endregion

        #region Abstract Methods

        /// <summary>
        /// This method connects to the data source
        /// </summary>
        /// <param name="values">connection information</param>
        /// <returns>Connection response</returns>
        public abstract DataSourceConnectResponse Connect(params object[] values); 

        /// <summary>
        /// This method returns the data set the given data storage type
        /// </summary>
        /// <param name="previewConfiguration">The DataPreviewConfiguration object to indicate what functionality should be preformed after fetching data</param>
        /// <param name="consumedConnection">List of consumed connection information. This is required for updating condition of type connected field</param>
        /// <returns>Returns the data set </returns>
        protected abstract DataTable GetDataFromStorage(DataPreviewConfiguration previewConfiguration,
            IList<ConsumedConnectionInformation> consumedConnection); 

        /// <summary>
        /// This method returns the formatted column name using the native filter query format
        /// </summary>
        /// <param name="columnName">Column name to format</param>
        /// <returns>Returns the formatted column name in the native filter query format</returns>
        public virtual string GetFormattedColumnName(string columnName)
        {
            return columnName;
        }
        /// <summary>
        /// This method returns the formated filter query 
        /// </summary>
        /// <returns></returns>
        protected abstract string BuildFilterQuery();
        #endregion
    }

    /// <summary>
    /// This class represents the data source connect method response
    /// </summary>
    public class DataSourceConnectResponse
    {
        /// <summary>
        /// Flag to store the connected status
        /// </summary>
        public bool Successful { get; protected set; }
        /// <summary>
        /// Connected response message
        /// </summary>
        public string Message{ get; protected set; }

        public DataSourceConnectResponse(bool successful, string message)
        {
            Successful = successful;
            Message = message;
        }
        public DataSourceConnectResponse()
        {
            Successful = true;
            Message = string.Empty;
        }
    }

    /// <summary>
    /// This class represents a data source that has it's data table stored in the system and supports viewing of only selected columns
    /// </summary>
    public abstract class DataTableBasedDataSource : DataSourceBase
    {
        protected override FilterQueryOperationsBase FilterQueryOperationProvider
        {
            get { return _operationProvider; }
        }

        private readonly DataTableFilterQueryOperations _operationProvider;
        /// <summary>
        /// This method returns the internal data table object which will be used by the data source to process the custom operations like filtering, grouping etc.,
        /// </summary>
        /// <returns></returns>
        protected abstract DataTable RetrieveData();

        /// <summary>
        /// This constructor method initialize the data source with the given configuration.
        /// </summary>
        /// <param name="configuration">Configuration object used to initialize the class</param>
        public DataTableBasedDataSource(DataSourceConfiguration configuration)
            : base(configuration)
        {
            _operationProvider = new DataTableFilterQueryOperations(this);
        }

        /// <summary>
        /// This method collects the columns that are being requested to view
        /// </summary>
        /// <returns>Returns list of columns that are being requested to view</returns>
        public override IEnumerable<DataColumn> GetColumnsToView(DataPreviewConfiguration previewConfiguration)
        {
            return GetDataFromStorage(previewConfiguration, null).Columns.Cast<DataColumn>();
        }

        public override string GetFormattedColumnName(string columnName)
        {
            return string.Format("[{0}]", columnName);
        }

        /// <summary>
        /// This method returns the distinct values of current data table for a given column name
        /// </summary>
        /// <param name="fieldName">Name of the column for which the distinct values should be returned</param>
        /// <returns>Return list of distinct values</returns>
        public override IList<string> GetSuggestions(string fieldName)
        {
            try
            {
                return RetrieveData().GetDistinctElements<string>(fieldName, SUGGESTION_LIMIT);
            }
            catch (ArgumentOutOfRangeException)
            {
                throw new WeltetiaSuggestionLimitExceededException();
            }
        }

        /// <summary>
        /// This method returns the distinct values of current date table of a give type for the give filed name
        /// </summary>
        /// <typeparam name="T">Type of value to return</typeparam>
        /// <param name="fieldName">Name of the column for which the distinct values should be returned</param>
        /// <returns>Return list of distinct values of type T</returns>
        public override IList<T> GetDistinctValues<T>(string fieldName)
        {
            DataTable data = GetDataFromStorage(new DataPreviewConfiguration(), null);
            if (data != null)
            {
                return data.GetDistinctElements<T>(fieldName);
            }
            return new List<T>();
        }

        protected override DataTable GetDataFromStorage(DataPreviewConfiguration previewConfiguration, IList<ConsumedConnectionInformation> consumedConnection)
        {
            DataTable resultTable = null;
            try
            {
                resultTable = ProcessData(previewConfiguration, consumedConnection);
            }
            catch (Exception ex)
            {
                if (ex is WeltetiaDataSourceException)
                {
                    throw;
                }
            }
            return resultTable;
        }

        protected override string BuildFilterQuery()
        {
            return BuildFilterQueryFromFilterConditions(Configuration.FilterOperations);
        }

        /// <summary>
        /// This method creates the linq query string 
        /// </summary>
        /// <param name="conditions">Filter conditions from wqich the filter query needs to built</param>
        /// <returns>Return the linq query string for the given filter conditions</returns>
        public string BuildFilterQueryFromFilterConditions(IList<FilterOperation> conditions)
        {
            return conditions.GetFilterQuery(FilterQueryOperationProvider);
        }

        /// <summary>
        /// This method process the underlying data set with available operations.
        /// </summary>
        /// <param name="previewConfiguration">The PreviewConfiguration object to indicate what functionality should be preformed</param>
        /// <param name="consumedConnection"></param>
        /// <returns>Return the processed data</returns>
        public DataTable ProcessData(DataPreviewConfiguration previewConfiguration, IList<ConsumedConnectionInformation> consumedConnection)
        {
            //Read all the available data into a data table
            DataTable sourceDataTable = RetrieveData();

            //Read all the available columns to process
            IEnumerable<DataColumn> columns = GetAllColumns();

            //Initialize a new output object - resulting data table should be stored in this object for further processing
            DataTable outputTable = null;

            //Create an IEnumerable object of data rows - Data filtering if included, should be applied to this IEnumerable object
            IEnumerable<DataRow> outputRows = sourceDataTable.AsEnumerable();

            //If include filters property is true, then create a filter query predicate based on filter conditions, if filter conditions are available
            if (previewConfiguration.IncludeFilters)
            {
                Func<DataRow, bool> predicate = DataTableOperations.BuildWherePredicate(Configuration.FilterOperations, consumedConnection, columns);
                if (predicate != null)
                {
                    outputRows = outputRows.Where(predicate);
                }
            }

            //If grouping operation is configured then apply group operations
            if (previewConfiguration.IncludeGrouping && Configuration.IsGroupingEnabled())
            {
                IEnumerable<string> pivotResultColumns = null;
                // Convert all column date part to string using GroupIndex
                outputRows = FormatDataForDateParts(outputRows, Configuration.GroupOperation);
                outputTable = GetGroupTableSchema(outputRows, columns, Configuration.GroupOperation, ref pivotResultColumns);

                if (Configuration.IsPivotingEnabled())
                {
                    DataTableOperations.PivotData(outputRows, columns, Configuration.GroupOperation, pivotResultColumns, ref outputTable);
                }
                else if (Configuration.IsAggregateOnly())
                {
                    DataTableOperations.AggregateData(outputRows, Configuration.GroupOperation, ref outputTable);
                }
                else
                {
                    DataTableOperations.GroupData(outputRows, Configuration.GroupOperation, ref outputTable);
                }

                if (previewConfiguration.IncludeSorting)
                {
                    outputTable = DataTableOperations.SortData(outputTable, Configuration.SortOperations);
                }
                if (previewConfiguration.IncludeTopOperation)
                {
                    outputTable = DataTableOperations.GetTopData(outputTable, Configuration.TopOperation);
                }
            }
            else
            {

                if (!previewConfiguration.IncludeSorting && previewConfiguration.IncludeTopOperation
                    && Configuration.TopOperation != null && Configuration.TopOperation.TopFormat != TopValueFormat.None
                    && Configuration.TopOperation.TopValue > 0)
                {
                    var topValue = Configuration.TopOperation.TopValue;
                    if (Configuration.TopOperation.TopFormat == TopValueFormat.Percentage)
                    {
                        topValue = Weltetia.Common.Utils.Utils.GetPercentageValue(outputRows.Count(), Configuration.TopOperation.TopValue);
                    }
                    outputRows = outputRows.Take(topValue);
                }

                outputTable = outputRows.CopyToDataTableWithColumnCaption(columns);

                if (outputTable != null)
                {
                    //Apply sorting if configured and update the filtered/grouped table with sorted data
                    if (previewConfiguration.IncludeSorting)
                    {
                        outputTable = DataTableOperations.SortData(outputTable, Configuration.SortOperations);
                        if (previewConfiguration.IncludeTopOperation)
                        {
                            outputTable = DataTableOperations.GetTopData(outputTable, Configuration.TopOperation);
                        }
                    }
                    //If only selected fields should be included, then exclude all other fields from the output table
                    if (previewConfiguration.IncludeSelectedFieldsOnly)
                    {
                        outputTable = DataTableOperations.RemoveNotSelectedColumns(outputTable, Configuration.SelectedFields);
                    }
                }
            }
            return outputTable;
        }

        /// <summary>
        /// This method gets the schema that should be used to store filtered data is grouping is configured
        /// </summary>
        /// <param name="sourceData">Source data from which filtered data would be copied. Source data should not have any changes in daatatype</param>
        /// <param name="groupByOperations">Group operation object. This should not be null</param>
        /// <param name="pivotResultColumns"></param>
        /// <returns>Returns a new data table with only group columns and all aggreagted columns as defined in the group operation</returns>
        public static DataTable GetGroupTableSchema(IEnumerable<DataRow> sourceData, IEnumerable<DataColumn> columns, GroupByOperations groupByOperations, ref IEnumerable<string> pivotResultColumns)
        {
            DataTable outputTable = new DataTable();
            //Creating the grouped columns
            if (groupByOperations != null)
            {
                foreach (GroupColumn groupColumn in groupByOperations.GroupByColumns ?? Enumerable.Empty<GroupColumn>())
                {
                    outputTable.Columns.Add(GetResultColumnForGroupedData(columns.First(col => col.ColumnName.Equals(groupColumn.ColumnName)), 
                        groupColumn.GroupDatesPart));
                }
                //Now creating the pivot columns if pivoting is configured and only the values for the column factor is available.
                //Note: After pivoting operation is performed, a pivoted row of the data will have one group-by column factor and the pivoted columns
                //      for all the numbered agrregated functions that are being performed. Let's say;
                //      Source data:
                //                  State ,   City,    Item       Quantity,   Price
                //                  Alabama,  Scottnham, Bike      2,        1
                //                  Alabama,  Scottnham, Car       3,        2
                //                  Alabama,  Scottnham, Horse     4,        3 
                //                      and so on
                //      Group By operations : State (category), City(category), Item(category), Quantity(Aggregate sum), Price(Aggregated Product)
                //      Out data:
                //                  State ,   City,     Bike,  Car,   Horse   (Bike, Car and Horse are dynamically created pivot columns and values of each
                //                  Alabama,  Scottnham, 2,      3,     4     are the quantity for these items, this is the result of pivoting operation on Item)
                //                  Alabama,  Scottnham, 1,      2,     3     (this is the result of product operation on price column)
                if (groupByOperations.PivotColumns != null && groupByOperations.PivotColumns.Count > 0)
                {
                    pivotResultColumns = sourceData.GetDistinctElements(groupByOperations.PivotColumns[0].ColumnName).OrderBy(x => x); ;
                    foreach (string pivotColumn in pivotResultColumns)
                    {
                        DataColumn pivotDataColumn = new DataColumn(pivotColumn, typeof (double)) {Caption = pivotColumn};
                        outputTable.Columns.Add(pivotDataColumn);
                    }
                }
                //Create all the numbered aggegrated columns if pivoting operation is not configured
                else
                {
                    //adding the numbered aggegrate columns
                    foreach (GroupByValue groupValue in groupByOperations.GroupValues ?? Enumerable.Empty<GroupByValue>())
                    {
                        // Resultant column type is long if GroupByFunction is Count or double for rests 
                        DataColumn aggDataColumn =
                            new DataColumn(groupValue.ColumnName,
                                groupValue.GroupByFunction == GroupByFunctions.Count
                                    ? typeof (long)
                                    : typeof (double)) {Caption = groupValue.DisplayName};
                        outputTable.Columns.Add(aggDataColumn);
                    }
                }
            }
            return outputTable;

        }

        /// <summary>
        /// Returns resultant DataColumn to store as improted data when Group By operation is performed on a source column.
        /// </summary>
        /// <param name="sourceColumn">source column selected for group by operation. It should not have change in data type or column name that is used for grouping</param>
        /// <param name="datePart">Selected date part needs to be group by operation</param>
        /// <returns>Returns the resultant data column</returns>
        public static DataColumn GetResultColumnForGroupedData(DataColumn sourceColumn, GroupDatesPart datePart)
        {
            Type datatype = null;
            switch (datePart)
            {
                case GroupDatesPart.Year:
                    datatype = typeof(Int32);
                    break;
                case GroupDatesPart.Quarter:
                case GroupDatesPart.Month:
                case GroupDatesPart.HalfYear:
                    datatype = typeof(string);
                    break;
                case GroupDatesPart.Day:
                case GroupDatesPart.Hour:
                case GroupDatesPart.Minute:
                    datatype = typeof(DateTime);
                    break;
                case GroupDatesPart.None:
                default:
                    if (sourceColumn.IsNumeric())
                        datatype = typeof(double);
                    else if (sourceColumn.IsDateTime())
                        datatype = typeof(DateTime);
                    else
                        datatype = typeof(string);
                    break;
            }
            DataColumn groupColumn = new DataColumn(sourceColumn.ColumnName, datatype) { Caption = sourceColumn.Caption };
            return groupColumn;
        }

        public static IEnumerable<DataRow> FormatDataForDateParts(IEnumerable<DataRow> sourceRows, GroupByOperations groupByOperations)
        {
            if (groupByOperations != null && sourceRows.Any() &&
                ((groupByOperations.GroupByColumns != null && groupByOperations.GroupByColumns.Any(groupCol => groupCol.GroupDatesPart != GroupDatesPart.None)) ||
                (groupByOperations.PivotColumns != null && groupByOperations.PivotColumns.Any(groupCol => groupCol.GroupDatesPart != GroupDatesPart.None))))
            {
                DataTable dataTable = sourceRows.CopyToDataTable();
                Dictionary<DataColumn, GroupColumn> datePartColumns = new Dictionary<DataColumn, GroupColumn>();
                foreach (GroupColumn groupColumn in ((groupByOperations.GroupByColumns ?? new List<GroupColumn>()).Clone().Concat((groupByOperations.PivotColumns ?? new List<GroupColumn>()).ToList())))
                {
                    if(groupColumn.GroupDatesPart != GroupDatesPart.None)
                    {
                        DataColumn formattedColumn = GetResultColumnForGroupedData(dataTable.Columns[groupColumn.ColumnName],
                                groupColumn.GroupDatesPart);
                        formattedColumn.ColumnName = formattedColumn.ColumnName + groupColumn.GroupDatesPart;
                        dataTable.Columns.Add(formattedColumn);
                        datePartColumns.Add(formattedColumn, groupColumn);
                    }
                }

                foreach (DataRow dataRow in dataTable.Rows)
                {
                    foreach (var datePartColumn in datePartColumns.Keys)
                    {
                        GroupColumn groupColumn = datePartColumns[datePartColumn];
                        DateTime dateValue;
                        if (dataRow[groupColumn.ColumnName] != null && DateTime.TryParse(dataRow[groupColumn.ColumnName].ToString(), out dateValue))
                        {
                            switch (groupColumn.GroupDatesPart)
                            {
                                case GroupDatesPart.Year:
                                    dataRow[datePartColumn] = dateValue.Year;
                                    break;
                                case GroupDatesPart.HalfYear:
                                    dataRow[datePartColumn] = dateValue.GetHalfYear() + "'" + dateValue.Year;
                                    break;
                                case GroupDatesPart.Quarter:
                                    dataRow[datePartColumn] = dateValue.GetQuarter() + "'" + dateValue.Year;
                                    break;
                                case GroupDatesPart.Month:
                                    dataRow[datePartColumn] = dateValue.ToString("MMM") + "'" + dateValue.Year;
                                    break;
                                case GroupDatesPart.Day:
                                    dataRow[datePartColumn] = new DateTime(dateValue.Year, dateValue.Month, dateValue.Day, 0, 0, 0);
                                    break;
                                case GroupDatesPart.Hour:
                                    dataRow[datePartColumn] = new DateTime(dateValue.Year, dateValue.Month, dateValue.Day, dateValue.Hour, 0, 0);
                                    break;
                                case GroupDatesPart.Minute:
                                    dataRow[datePartColumn] = new DateTime(dateValue.Year, dateValue.Month, dateValue.Day, dateValue.Hour, dateValue.Minute, 0);
                                    break;
                                default:
                                    dataRow[datePartColumn] = dateValue;
                                    break;
                            }
                        }
                    }
                }

                foreach (DataColumn groupDatepartColumn in datePartColumns.Keys)
                {
                    GroupColumn groupColumn = datePartColumns[groupDatepartColumn];
                    dataTable.Columns.Remove(groupColumn.ColumnName);
                    groupDatepartColumn.ColumnName = groupColumn.ColumnName;
                }

                return dataTable.AsEnumerable();
            }
            return sourceRows;
        }
    }
}
