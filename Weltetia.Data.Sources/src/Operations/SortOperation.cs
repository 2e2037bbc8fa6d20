namespace Weltetia.Data.Sources.Operations
{
    /// <summary>
    /// Defines sorting operations.
    /// </summary>
    public class SortOperation
    {
        /// <summary>
        /// Gets or sets the name of the column.
        /// </summary>
        /// <value>
        /// The name of the column.
        /// </value>
        public string ColumnName { get; set; }
        /// <summary>
        /// Gets or sets the sort order.
        /// </summary>
        /// <value>
        /// The sort order.
        /// </value>
        public SortOrder SortOrder { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="SortOperation"/> class.
        /// </summary>
        public SortOperation()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="SortOperation" /> class.
        /// </summary>
        /// <param name="columnName">Name of the column.</param>
        public SortOperation(string columnName)
        {
            ColumnName = columnName;
            SortOrder = SortOrder.Ascending;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="SortOperation" /> class.
        /// </summary>
        /// <param name="columnName">Name of the column.</param>
        /// <param name="sortOrder">The sort order.</param>
        public SortOperation(string columnName, SortOrder sortOrder)
        {
            ColumnName = columnName;
            SortOrder = sortOrder;
        }
    }
}
