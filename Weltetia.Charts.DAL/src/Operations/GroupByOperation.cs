/*
 * Holds one chart grouping setup: the column to group by, an optional column to split series by,
 * how dates are grouped and filtered, and the aggregate functions to apply. Besides its data it
 * offers two checks: Enabled tells whether a grouping column is set, and SplitEnabled whether a
 * real split column is chosen.
 */
using System.Collections.Generic;

namespace Weltetia.Charts.DAL.Operations
{
    /// <summary>
    /// The class that provides the operations for grouping the data values.
    /// </summary>
    public class GroupByOperation
    {
        /// <summary>
        /// Gets or sets the name of the column.
        /// </summary>
        /// <value>
        /// The name of the column.
        /// </value>
        public string ColumnName { get; set; }

        /// <summary>
        /// Gets or sets the name of the split by column.
        /// </summary>
        /// <value>
        /// The name of the split by column.
        /// </value>
        public string SplitByColumnName { get; set; }

        /// <summary>
        /// Gets or sets the group dates by.
        /// </summary>
        /// <value>
        /// The group dates by.
        /// </value>
        public GroupDatesPart GroupDatesBy { get; set; }

        /// <summary>
        /// Gets or sets the type of the filter group date.
        /// </summary>
        /// <value>
        /// The type of the filter group date.
        /// </value>
        public GroupDatesPart FilterGroupDateType { get; set; }

        /// <summary>
        /// Gets or sets the filter group date value.
        /// </summary>
        /// <value>
        /// The filter group date value.
        /// </value>
        public string FilterGroupDateValue { get; set; }

        /// <summary>
        /// Gets or sets the functions.
        /// </summary>
        /// <value>
        /// The functions.
        /// </value>
        public IList<AggregateCase> Functions { get; protected set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="GroupByOperation"/> class.
        /// </summary>
        /// <param name="columnName">The column name.</param>
        /// <param name="splitByColumnName">The split by column name.</param>
        /// <param name="groupDatesBy">The group dates by.</param>
        /// <param name="filterGroupDateType">Type of the filter group date.</param>
        /// <param name="filterGroupDateValue">The filter group date value.</param>
        /// <param name="functions">The functions.</param>
        public GroupByOperation(string columnName, string splitByColumnName, GroupDatesPart groupDatesBy, GroupDatesPart filterGroupDateType, string filterGroupDateValue, IList<AggregateCase> functions)
        {
            // A null function list becomes an empty list, so callers can iterate Functions without
            // a null check. A non-null list is stored as the caller's own instance, and the
            // protected setter stops outside code from replacing it.
            this.Functions = functions ?? new List<AggregateCase>();
            this.ColumnName = columnName;
            this.SplitByColumnName = splitByColumnName;
            this.GroupDatesBy = groupDatesBy;
            this.FilterGroupDateType = filterGroupDateType;
            this.FilterGroupDateValue = filterGroupDateValue;
        }

        public bool Enabled()
        {
            // Grouping is on for any non-empty column name. Null or "" gives false, while "Region"
            // and even " " give true.
            return !string.IsNullOrEmpty(this.ColumnName);
        }

        public bool SplitEnabled()
        {
            // The literal "(None)" is treated as no split, just like null or "". The check is
            // ordinal and case-sensitive, so "(none)" counts as a split column.
            return !string.IsNullOrEmpty(this.SplitByColumnName) && !(string.Equals(this.SplitByColumnName, "(None)"));
        }
    }
}
