using Weltetia.Common.Utils;

namespace Weltetia.Charts.Business.ProviderResponse
{
    /// <summary>
    /// Data column definition
    /// </summary>
    public class DataColumnDefinition
    {
        /// <summary>
        /// Gets or sets the name of the column.
        /// </summary>
        /// <value>The name of the column.</value>
        public string ColumnName { get; set; }

        /// <summary>
        /// Gets or sets the type of the data column.
        /// </summary>
        /// <value>The type of the data.</value>
        public string DataType { get; set; }

        /// <summary>
        /// Gets or sets the title
        /// </summary>
        /// <value>The title</value>
        public string Title { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="DataColumnDefinition" /> class.
        /// Recalculate data type for the certain column
        /// </summary>
        /// <param name="columnName">Name of the column.</param>
        /// <param name="dataType">Type of the data.</param>
        public DataColumnDefinition(string columnName, string dataType)
        {
            ColumnName = columnName;
            DataType = DataTypeHelper.GetSimplifiedDataType(dataType);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="DataColumnDefinition" /> class.
        /// Recalculate data type for the certain column and defines custom title
        /// </summary>
        /// <param name="columnName">column's name</param>
        /// <param name="dataType">column's data type</param>
        /// <param name="title">column's title</param>
        public DataColumnDefinition(string columnName, string dataType, string title)
        {
            ColumnName = columnName;
            DataType = DataTypeHelper.GetSimplifiedDataType(dataType);
            Title = title;
        }
    }
}
