/*
 * Wraps a DataTable supplied by the caller as a data source and does no loading of its own.
 * RetrieveData and GetAllColumns both work on the table passed to the constructor, and Connect
 * returns a default response without checking anything.
 */
#region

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
    public class DataTableSource : DataTableBasedDataSource
    {
        #region Public Properties

        #endregion

        #region Construction

        /// <summary>
        ///
        /// </summary>
        /// <param name="configuration"></param>
        public DataTableSource(DataSourceConfiguration configuration, DataTable data): base(configuration)
        {
            // The table is held by reference, so later changes the caller makes to it show up
            // here. A null table makes GetAllColumns throw.
            _originalDataTable = data;
        }

        #endregion

        #region Public Methods

        /// <summary>
        ///
        /// </summary>
        /// <returns></returns>
        protected override DataTable RetrieveData()
        {
            return _originalDataTable;
        }

        /// <summary>
        ///
        /// </summary>
        /// <returns></returns>
        public override System.Collections.Generic.IEnumerable<DataColumn> GetAllColumns()
        {
            return _originalDataTable.Columns.Cast<DataColumn>();
        }

        /// <summary>
        ///
        /// </summary>
        /// <param name="values"></param>
        /// <returns></returns>
        public override DataSourceConnectResponse Connect(params object[] values)
        {
  
            return new DataSourceConnectResponse();
        }

        #endregion

        #region Private Fields

        private DataTable _originalDataTable;

        #endregion
    }
}
