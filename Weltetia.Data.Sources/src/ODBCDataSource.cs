/*
 * Runs the configured ODBC select query once and keeps the result as this source's table.
 * OriginalDataTable does the fetch on first use for both RetrieveData and GetAllColumns, while
 * Connect only opens a connection to test it. Both the fetch and the test first run under the
 * current identity and, on any failure, try once more under the application pool identity.
 */
#region

using System;
using System.Data;
using System.Data.Odbc;
using System.Linq;
using Weltetia.Common;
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
    public class ODBCDataSource : DataTableBasedDataSource
    {
        #region Construction

        /// <summary>
        ///
        /// </summary>
        /// <param name="configuration"></param>
        public ODBCDataSource(DataSourceConfiguration configuration): base(configuration)
        {
        }

        #endregion

        #region Private Properties

        /// <summary>
        /// An empty query throws before any connection is tried. The throw is outside the try, so
        /// that exception is not rewrapped.
        /// </summary>
        private DataTable OriginalDataTable
        {
            get
            {
                if (_originalDataTable == null)
                {
                    if (string.IsNullOrEmpty(Configuration.ODBCConfiguration.SelectQuery))
                    {
                        throw new WeltetiaDataSourceException(DataSourceLocalizationSettings.CommonStrings.GetLocalizedCommonString("Response_QueryEmpty"));
                    }

                    try
                    {
                        // The same table object is passed to both Fill attempts.
                        var tbl = new DataTable("ODBC Data Source");
                        try
                        {
                            using (var conn = new OdbcConnection(Configuration.ODBCConfiguration.ConnectionString))
                            {
                                using (var cmd = new OdbcCommand(Configuration.ODBCConfiguration.SelectQuery, conn))
                                {
                                    var oda = new OdbcDataAdapter(cmd);
                                    oda.Fill(tbl);
                                    _originalDataTable = tbl;
                                }
                            }
                        }
                        catch
                        {
                            // Any first failure, not only an access error, leads to this retry. If
                            // the retry also fails, the outer catch wraps that second exception
                            // with a localized message.
                            using (Impersonator.RevertToAppPool())
                            {
                                using (var conn = new OdbcConnection(Configuration.ODBCConfiguration.ConnectionString))
                                {
                                    using (var cmd = new OdbcCommand(Configuration.ODBCConfiguration.SelectQuery, conn))
                                    {
                                        var oda = new OdbcDataAdapter(cmd);
                                        oda.Fill(tbl);
                                        _originalDataTable = tbl;
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        throw new WeltetiaDataSourceException(DataSourceLocalizationSettings.CommonStrings.GetLocalizedCommonString("Exception_UnableToFetchDataODBC"), ex);
                    }
                }

                // If both attempts fail, the field stays null, so the next access runs the query
                // again.
                return _originalDataTable;
            }
        }

        #endregion

        #region Protected Methods

        /// <summary>
        ///
        /// </summary>
        /// <returns></returns>
        protected override DataTable RetrieveData()
        {
            return OriginalDataTable;
        }

        /// <summary>
        ///
        /// </summary>
        /// <returns></returns>
        public override System.Collections.Generic.IEnumerable<DataColumn> GetAllColumns()
        {
            // Asking for columns runs the whole select query, not a schema-only read.
            return OriginalDataTable.Columns.Cast<DataColumn>();
        }

        /// <summary>
        ///
        /// </summary>
        /// <param name="values"></param>
        /// <returns></returns>
        public override DataSourceConnectResponse Connect(params object[] values)
        {
            DataSourceConnectResponse dsConResponse;
            try
            {
                try
                {
                    using (OdbcConnection conn = new OdbcConnection(Configuration.ODBCConfiguration.ConnectionString))
                    {
                        conn.Open();
                        dsConResponse = new DataSourceConnectResponse(true, DataSourceLocalizationSettings.CommonStrings.GetLocalizedCommonString("Response_ConnectionSucceeded"));
                    }
                }
                catch
                {
                    // Like the fetch, a failed open is retried once under the application pool
                    // identity.
                    using (Impersonator.RevertToAppPool())
                    {
                        using (var conn = new OdbcConnection(Configuration.ODBCConfiguration.ConnectionString))
                        {
                            conn.Open();
                            dsConResponse = new DataSourceConnectResponse(true, DataSourceLocalizationSettings.CommonStrings.GetLocalizedCommonString("Response_ConnectionSucceeded"));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are logged under the data source key and returned as a false response
                // carrying the raw message, not thrown.
                DataSourceLogHelper.LogException(Configuration.DataSourceUniqueKey, ex);
                dsConResponse = new DataSourceConnectResponse(false, ex.Message);
            }
            return dsConResponse;
        }

        #endregion

        #region Private Fields

        /// <summary>
        /// Cached result of the select query; null until a fetch succeeds.
        /// </summary>
        private DataTable _originalDataTable;

        #endregion
    }
}
