/*
 * Declares what a data source offers: its configuration, column lists, full or preview data as a
 * DataTable, and per-field suggestions, distinct values and peaks.
 */
using Weltetia.Data.Sources.Components;
using Weltetia.Data.Sources.Configuration;
using System.Collections.Generic;
using System.Data;

namespace Weltetia.Data.Sources.Base
{
    public interface IDataSource
    {
        DataSourceConfiguration Configuration { get; }

        IEnumerable<DataColumn> GetAllColumns();
        IEnumerable<DataColumn> GetColumnsToView(DataPreviewConfiguration previewConfiguration);

        string GetFormattedColumnName(string columnName);
        DataTable GetData(IList<ConsumedConnectionInformation> consumedConnection);
        DataTable GetPreviewData(DataPreviewConfiguration previewConfiguration);

        IList<string> GetSuggestions(string fieldName);
        IList<T> GetDistinctValues<T>(string fieldName);
        DataColumnPeaks GetDataColumnPeaks(string fieldName);

        /// <summary>
        /// Takes a params object array, so the count and meaning of the arguments are left to each
        /// implementation.
        /// </summary>
        DataSourceConnectResponse Connect(params object[] values);
    }
}
