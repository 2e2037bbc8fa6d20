namespace FusionCharts.SharePoint.Charts.DAL.ProviderResponse
{
    /// <summary>
    /// Represents the definition of a data column
    /// </summary>
    public class DataColumnDefenition
    {
        /// <summary>
        /// Name of the column
        /// </summary>
        public string ColumnName { get; set; }


        /// <summary>
        /// Data type of the column
        /// </summary>
        public string DataType { get; set; }
        
        /// <summary>
        /// Constructor
        /// </summary>
        public DataColumnDefenition(string columnName, string dataType)
        {
            ColumnName = columnName;
            DataType = dataType;
        }
    }
}
