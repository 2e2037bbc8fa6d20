namespace Weltetia.DataGrid.Components
{
    /// <summary>
    /// Settings entity for Grid paging.
    /// </summary>
    public class GridPagingSetting
    {
        public const int DEFAULT_BATCH_SIZE = 20;

        private int _batchSize;

        /// <summary>
        /// Gets or sets the paging mode.
        /// </summary>
        /// <value>
        /// The paging mode.
        /// </value>
        public GridPagingMode PagingMode { get; set; }

        /// <summary>
        /// Gets or sets the size of the batch.
        /// </summary>
        /// <value>
        /// The size of the batch.
        /// </value>
        public int BatchSize
        {
            get { return _batchSize <= 0 ? DEFAULT_BATCH_SIZE : _batchSize; }
            set { _batchSize = value; }
        }

        public GridPagingSetting()
        {
            
        }

        public GridPagingSetting(GridPagingMode pagingMode, int batchSize)
        {
            PagingMode = pagingMode;
            BatchSize = batchSize;
        }
    }
}
