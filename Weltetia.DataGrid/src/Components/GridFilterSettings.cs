namespace Weltetia.DataGrid.Components
{
    /// <summary>
    /// Settings entity for Grid Filter.
    /// </summary>
    public class GridFilterSettings
    {
        /// <summary>
        /// Gets or sets a value indicating whether this instance is grid filter enabled.
        /// </summary>
        /// <value>
        /// <c>true</c> if this instance is grid filter enabled; otherwise, <c>false</c>.
        /// </value>
        public bool IsGridFilterEnabled { get; set; }

        /// <summary>
        /// Gets or sets the filter mode.
        /// </summary>
        /// <value>
        /// The filter mode.
        /// </value>
        public GridFilterMode FilterMode { get; set; }

        public GridFilterSettings()
        {
            IsGridFilterEnabled = true;
            FilterMode = GridFilterMode.ColumnHeader;
        }

        public GridFilterSettings(bool isGridFilterEnabled, GridFilterMode filterMode)
        {
            IsGridFilterEnabled = isGridFilterEnabled;
            FilterMode = filterMode;
        }
    }
}
