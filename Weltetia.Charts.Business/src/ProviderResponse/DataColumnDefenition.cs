/*
 * Describes one data column by name, optional title and simplified type label. Both constructors
 * pass the raw type name through GetSimplifiedDataType, so "System.Int32" is stored as "Integer
 * Number".
 */
using Weltetia.Charts.Business.Helpers;



namespace Weltetia.Charts.Business.ProviderResponse
{
    public class DataColumnDefenition
    {

        public string ColumnName { get; set; }

        public string DataType { get; set; }

        public string Title { get; set; }

        public DataColumnDefenition(string columnName, string dataType)
        {
            ColumnName = columnName;
            DataType = DataTypeHelper.GetSimplifiedDataType(dataType);
        }

        /// <summary>
        /// Title stays null when the two-argument constructor is used.
        /// </summary>
        public DataColumnDefenition(string columnName, string dataType, string title)
        {
            ColumnName = columnName;
            DataType = DataTypeHelper.GetSimplifiedDataType(dataType);
            Title = title;
        }
    }
}
