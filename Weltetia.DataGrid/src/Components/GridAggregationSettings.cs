using Weltetia.Data.Sources.Operations;

namespace Weltetia.DataGrid.Components
{
    /// <summary>
    /// Settings entity for Grid Aggregation.
    /// </summary>
    public class GridAggregationSettings
    {
        /// <summary>
        /// Gets or sets the group by operations.
        /// </summary>
        /// <value>
        /// The group by operations.
        /// </value>
        public GroupByOperations GridGroupByOperations { get; set; }

        /// <summary>
        /// Gets or sets whether the data will be grouped as collapsed.
        /// </summary>
        /// <value>
        /// <c>true</c> if groups are collapsed by default; otherwise, <c>false</c>.
        /// </value>
        public bool IsDefaultCollapsed { get; set; }
    }
}
