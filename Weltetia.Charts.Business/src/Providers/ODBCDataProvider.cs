/*
 * Reads data through ODBC using the configured connection string and query, and returns the result
 * as a DataTable for the DataTable-based base provider. Filling the table and testing the
 * connection both try first under the current identity. On any failure they repeat the same work
 * inside the scope returned by Impersonator.RevertToAppPool. Column definitions come from running
 * the full query, and the view operations throw NotSupportedException.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Odbc;

using Weltetia.Charts.Business.Providers.Base;
using Weltetia.Charts.DAL.Operations;
using Weltetia.Charts.DAL.Providers;
using Weltetia.Charts.Business.ProviderResponse;

using LocalizationSettings = Weltetia.Charts.DAL.ChartsLocalizationHelper;
using Impersonator = Weltetia.Data.Sources.Components.Impersonator;

namespace Weltetia.Charts.Business.Providers
{
    public class ODBCDataProvider : DataTableBasedDataProvider
    {
        #region Constructors and destructors

        public ODBCDataProvider(ProviderConfiguration configuration)
            : base(configuration)
        {
        }

        #endregion

        #region Methods

        #region Implemented Methods

        protected override DataTable RetrieveData()
        {
            // The empty-query check runs before the try block, so its localized exception reaches
            // the caller as thrown rather than rewrapped.
            if (String.IsNullOrEmpty(Configuration.Query))
            {
                throw new WeltetiaChartsException(LocalizationSettings.Settings.GetLocalizedString("Exception_QueryCantBeEmpty"));
            }

            // The retry fills this same table instance.
            var table = new DataTable("ODBC Table");

            try
            {
                try
                {
                    using (var connection = new OdbcConnection(Configuration.Connection))
                    {
                        OdbcCommand command = new OdbcCommand(Configuration.Query, connection);
                        OdbcDataAdapter adapter = new OdbcDataAdapter(command);
                        // Fill opens and closes the connection itself; the using block then
                        // disposes it.
                        adapter.Fill(table);
                    }
                }
                catch
                {
                    // The using block disposes the returned object once the retry ends, whether
                    // the fill succeeds or throws.
                    using (var rtop = Impersonator.RevertToAppPool())
                    {
                        using (var connection = new OdbcConnection(Configuration.Connection))
                        {
                            OdbcCommand command = new OdbcCommand(Configuration.Query, connection);
                            OdbcDataAdapter adapter = new OdbcDataAdapter(command);
                            adapter.Fill(table);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // A failure of the retry surfaces as WeltetiaChartsException carrying only the
                // exception's message.
                throw new WeltetiaChartsException(ex.Message);
            }

            return table;
        }
        
        #endregion

        #region Abstract Methods Implementation

        /// <summary>
        /// Executes the whole configured query through RetrieveData only to read the result's
        /// column schema; its errors propagate as WeltetiaChartsException.
        /// </summary>
        public override IList<DataColumnDefinition> GetColumns()
        {
            DataTable table = RetrieveData();

            return ConvertDataColumnToDataColumnDefenition(table.Columns);
        }

        
        /// <summary>
        /// Reports rather than throws. Opening either connection returns a true InfoResponse with
        /// the localized success text, and an exception from the retry yields false with that
        /// exception's message. The connection is disposed as the return leaves its using block.
        /// </summary>
        public override InfoResponse Connect(params object[] values)
        {
            try
            {
                try
                {
                    using (var connection = new OdbcConnection(Configuration.Connection))
                    {
                        connection.Open();

                        return new InfoResponse(true, DAL.ChartsLocalizationHelper.Settings.GetLocalizedCommonString("WP_Charts_ConnectionSucceded"));
                    }
                }
                catch
                {
                    using (var rtop = Impersonator.RevertToAppPool())
                    {
                        using (var connection = new OdbcConnection(Configuration.Connection))
                        {
                            connection.Open();

                            return new InfoResponse(true, DAL.ChartsLocalizationHelper.Settings.GetLocalizedCommonString("WP_Charts_ConnectionSucceded"));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                return new InfoResponse(false, ex.Message);
            }
        }

        public override IList<Business.ProviderResponse.EntityView> GetViews()
        {
            throw new NotSupportedException();
        }

        public override void SetView(string viewId)
        {
            throw new NotSupportedException();
        }
        #endregion

        #endregion
    }
}
