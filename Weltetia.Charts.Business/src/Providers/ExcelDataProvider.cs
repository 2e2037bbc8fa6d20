/*
 * Supplies chart data from an Excel workbook through ExcelDataHelper and caches the loaded table
 * in a lazily filled field. On first access, object-typed columns are dropped and column data
 * types are set from the configuration; later accesses return the same table. RetrieveData
 * substitutes an empty invariant-culture table when loading yields null. Connect tests the
 * configuration by opening the file stream and reading sheet names, and reports errors as a failed
 * InfoResponse instead of throwing. Instances, named ranges and default ranges are passed straight
 * to ExcelDataHelper.
 */
using System.Data;
using System.Collections.Generic;
using Weltetia.Charts.Business.ProviderResponse;
using System;
using Weltetia.Charts.DAL.Providers;
using Weltetia.Charts.Business.Helpers;
using System.Globalization;
using Weltetia.Charts.Business.Providers.Base;
using Weltetia.Charts.DAL;

namespace Weltetia.Charts.Business.Providers
{
    public class ExcelDataProvider : DataTableBasedDataProvider
    {
        /// <summary>
        /// Stays null until ExcelOriginalData is first read; if the helper returns null it stays
        /// null, and the load is tried again on the next access.
        /// </summary>
        private DataTable _excelOriginalData;

        public ExcelDataProvider(ProviderConfiguration configuration) : base(configuration)
        {  }

        /// <summary>
        /// Gets the cached excel original data.
        /// </summary>
        /// <value>
        /// The cached excel original data.
        /// </value>
        public DataTable ExcelOriginalData
        {
            get
            {
                if (_excelOriginalData == null)
                {
                    Type objectType = typeof(object);

                    _excelOriginalData = ExcelDataHelper.GetDataFromExcel(Configuration);

                    if (_excelOriginalData != null)
                    {
                        // Walking backwards keeps the indexes still to be visited valid after a
                        // removal; with columns 0 to 3, removing 3 and then 2 leaves 0 and 1 in
                        // place.
                        for (int i = _excelOriginalData.Columns.Count - 1; i >= 0; i--)
                        {
                            DataColumn dc = _excelOriginalData.Columns[i];
                            if (dc.DataType == objectType)
                            {
                                _excelOriginalData.Columns.Remove(dc);
                            }
                        }
                        _excelOriginalData = DataTableHelper.DefineAndSetColumnsDataType(_excelOriginalData, Configuration);
                    }
                }

                return _excelOriginalData;
            }
        }

        public override IList<DataColumnDefinition> GetColumns()
        {
            var dtTable = ExcelOriginalData ?? new DataTable("Excel Table");

            return this.ConvertDataColumnToDataColumnDefenition(dtTable.Columns);
        }

        public override InfoResponse Connect(params object[] values)
        {
            InfoResponse infoResponse = new InfoResponse();

            try
            // Insure the connection is valid by retrieving the file and pulling the sheet names
            {
                ExcelConfiguration excelConfig = ExcelDataHelper.GetExcelConfiguraionParams(Configuration);
                // The stream is opened only to prove the file can be reached and is disposed
                // straight away; the sheet names are read as a further check and not used.
                using (Helpers.ExcelFileHelper.GetExcelFileStream(Configuration, excelConfig))
                {
                    string[] sheetNames = ExcelDataHelper.GetSheetNames(Configuration);
                    infoResponse = new InfoResponse(true, "Connection succeeded");
                }
            }
            catch (Exception e)
            {
                // Exceptions are matched by exact message text, ignoring case, to pick a localized
                // password message; any other message is returned as it is.
                if (e.Message.Equals("Please enter the password.", StringComparison.OrdinalIgnoreCase))
                {
                    infoResponse = new InfoResponse(false, ChartsLocalizationHelper.Settings.GetLocalizedCommonString("WP_ExcelPasswordProtected"));
                }
                else
                    if (e.Message.Equals("Invalid password", StringComparison.OrdinalIgnoreCase))
                    {
                        infoResponse = new InfoResponse(false, ChartsLocalizationHelper.Settings.GetLocalizedCommonString("WP_ExcelPasswordIncorrectInfoResponse"));
                    }
                    else
                    {
                        infoResponse = new InfoResponse(false, e.Message);
                    }
            }

            return infoResponse;
        }

        public override IList<EntityView> GetViews()
        {
            return null;
        }

        public override void SetView(string viewId)
        {
        }

        /// <summary>
        /// Retrieves the excel data.
        /// translates and caches the data as a DataTable
        /// </summary>
        protected override DataTable RetrieveData()
        {
            DataTable cashedExcelData = ExcelOriginalData;

            // Return an empty table if the file retrieval failed
            if (cashedExcelData == null)
            {
                // This empty table is not cached, so the next call tries to load the file again.
                cashedExcelData = new DataTable("Excel Table") { Locale = CultureInfo.InvariantCulture };
            }

            return cashedExcelData;
        }


        public override IList<Instance> GetInstances()
        {
            return ExcelDataHelper.GetInstances(Configuration);
        }

        public override IList<Instance> GetNamedRanged()
        {
            return ExcelDataHelper.GetNamedRanged(Configuration);
        }

        public override string GetDefaultExcelRange(string workSheetName)
        {
            return ExcelDataHelper.GetDefaultExcelRange(workSheetName, Configuration);
        }
    }
}
