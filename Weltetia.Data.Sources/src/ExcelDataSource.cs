/*
 * Exposes an Excel workbook as a table-based data source. The sheet data is read once through
 * ExcelDataHelper, stripped of columns typed as object, given column types from the configured
 * number format, and cached in _originalDataTable. RetrieveData and GetAllColumns both read
 * through that cache and fall back to an empty table named "Excel Table". Connect only checks that
 * the file opens and its sheet names can be read, mapping two password errors to localized
 * messages. The remaining public methods pass the Excel configuration straight to ExcelDataHelper
 * for sheet names, named ranges and a default range.
 */
#region

using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Weltetia.Data.Sources.Base;
using Weltetia.Data.Sources.Components;
using Weltetia.Data.Sources.Configuration;
using Weltetia.Data.Sources.Operations;

#endregion

namespace Weltetia.Data.Sources
{
    /// <summary>
    ///
    /// </summary>
    public class ExcelDataSource : DataTableBasedDataSource
    {
        #region Public Properties

        /// <summary>
        ///
        /// </summary>
        public DataTable ExcelOriginalData
        {
            // Loads the table on first access and returns the cached table afterwards. A null from
            // the helper is not cached, so the next access tries the load again. If any step
            // throws, the cache is cleared and the exception rethrown, so a later access starts
            // over.
            get
            {
                try
                {
                    if (_originalDataTable == null)
                    {
                        var otype = typeof(object);
                        _originalDataTable = ExcelDataHelper.GetDataFromExcel(Configuration.ExcelConfiguration);
                        if (_originalDataTable != null)
                        {
                            //Removes object data type columns
                            for (var i = _originalDataTable.Columns.Count - 1; i >= 0; i--)
                            {
                                // Walking from the last index down keeps the remaining indices
                                // valid after a removal. With columns A(string), B(object),
                                // C(object): i=2 removes C, i=1 removes B and i=0 keeps A. An
                                // upward walk would skip the column that shifts into a removed
                                // slot.
                                var column = _originalDataTable.Columns[i];
                                if (column.DataType == otype)
                                {
                                    _originalDataTable.Columns.Remove(column);
                                }
                            }

                            // Column types are set using the configured NumberFormat, and the
                            // returned table replaces the cached one.
                            _originalDataTable = DataTableHelper.DefineAndSetColumnsDataType(_originalDataTable,
                                                                     Configuration.ExcelConfiguration.NumberFormat);
                        }
                    }
                    return _originalDataTable;
                }
                catch
                {
                    _originalDataTable = null;
                    throw;
                }
            }
        }

        #endregion

        #region Construction

        /// <summary>
        ///
        /// </summary>
        /// <param name="configuration"></param>
        public ExcelDataSource(DataSourceConfiguration configuration): base(configuration)
        {
        }

        #endregion

        #region Public Methods

        /// <summary>
        ///
        /// </summary>
        /// <returns></returns>
        protected override DataTable RetrieveData()
        {
            // If no workbook table loads, a fresh empty table with invariant culture is returned.
            // It is not cached, so each such call builds a new one.
            var data = ExcelOriginalData;
            if (data == null)
            {
                data = new DataTable("Excel Table")
                {
                    Locale = System.Globalization.CultureInfo.InvariantCulture
                };
            }

            return data;
        }

        /// <summary>
        ///
        /// </summary>
        /// <returns></returns>
        public override System.Collections.Generic.IEnumerable<DataColumn> GetAllColumns()
        {
            // Returns the cached table's columns, or an empty sequence when nothing loaded. This
            // may trigger the first load and pass on its exceptions.
            return (ExcelOriginalData ?? new DataTable("Excel Table")).Columns.Cast<DataColumn>();
        }

        /// <summary>
        ///
        /// </summary>
        /// <param name="values"></param>
        /// <returns></returns>
        public override DataSourceConnectResponse Connect(params object[] values)
        {
            DataSourceConnectResponse res = new DataSourceConnectResponse();
            try
            {
                // Opening the stream and reading the sheet names is the whole test. The stream is
                // disposed as soon as the check finishes, and nothing is cached.
                using (ExcelFileHelper.GetExcelFileStream(Configuration.ExcelConfiguration))
                {
                    ExcelDataHelper.GetSheetNames(Configuration.ExcelConfiguration);
                    res = new DataSourceConnectResponse(true, "Connection succeeded");
                }
            }
            catch (Exception ex)
            {
                // Errors are matched by exact message text, ignoring case. Only these two messages
                // get localized replies; any other failure returns its own message.
                if (ex.Message.Equals("Please enter the password.", StringComparison.OrdinalIgnoreCase))
                {
                    res = new DataSourceConnectResponse(false,
                                                        DataSourceLocalizationSettings.CommonStrings.
                                                            GetLocalizedCommonString("WP_ExcelPasswordProtected"));
                }
                else if (ex.Message.Equals("Invalid password", StringComparison.OrdinalIgnoreCase))
                {
                    res = new DataSourceConnectResponse(false,
                                                        DataSourceLocalizationSettings.CommonStrings.
                                                            GetLocalizedCommonString(
                                                                "WP_ExcelPasswordIncorrectInfoResponse"));
                }
                else
                {
                    res = new DataSourceConnectResponse(false, ex.Message);
                }
            }

            return res;
        }

        /// <summary>
        ///
        /// </summary>
        /// <returns></returns>
        public IList<KeyValuePair<string, string>> GetExcelSheetNames()
        {
            // This and the next two methods delegate to ExcelDataHelper with this source's Excel
            // configuration and add no logic of their own.
            return ExcelDataHelper.GetExcelSheetNames(Configuration.ExcelConfiguration);
        }

        public IList<KeyValuePair<string, string>> GetNamedRanged()
        {
            return ExcelDataHelper.GetNamedRanged(Configuration.ExcelConfiguration);
        }
        
        /// <summary>
        ///
        /// </summary>
        /// <param name="workSheetName"></param>
        /// <returns></returns>
        public string GetDefaultExcelRange(string workSheetName)
        {
            return ExcelDataHelper.GetDefaultExcelRange(workSheetName, Configuration.ExcelConfiguration);
        }

        #endregion

        #region Private Fields

        /// <summary>
        /// Per-instance cache filled lazily by ExcelOriginalData. Null means not yet loaded, the
        /// helper returned nothing, or the last load failed.
        /// </summary>
        private DataTable _originalDataTable;

        #endregion
    }
}
