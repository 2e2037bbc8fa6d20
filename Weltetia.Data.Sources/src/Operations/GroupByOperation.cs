using System.Collections.Generic;

namespace Weltetia.Data.Sources.Operations
{
    /// <summary>
    /// Defines group by column.
    /// </summary>
    public class GroupColumn
    {
        private GroupDatesPart _groupDatesPart;

        /// <summary>
        /// Gets or sets the name of the column.
        /// </summary>
        /// <value>
        /// The name of the column.
        /// </value>
        public string ColumnName { get; set; }
        /// <summary>
        /// Gets or sets the group dates part.
        /// </summary>
        /// <value>
        /// The group dates part.
        /// </value>
        public GroupDatesPart GroupDatesPart 
        {
            get
            {
                return _groupDatesPart;
            }
            set
            {
                if ((int)value <= 0)
                {
                    _groupDatesPart = GroupDatesPart.None;
                }
                else
                {
                    _groupDatesPart = value;
                }
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="GroupColumn"/> class.
        /// </summary>
        public GroupColumn()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="GroupColumn" /> class.
        /// </summary>
        /// <param name="columnName">Name of the column.</param>
        public GroupColumn(string columnName)
        {
            ColumnName = columnName;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="GroupColumn" /> class.
        /// </summary>
        /// <param name="columnName">Name of the column.</param>
        /// <param name="groupDatesPart">The group dates part.</param>
        public GroupColumn(string columnName, GroupDatesPart groupDatesPart)
        {
            ColumnName = columnName;
            GroupDatesPart = groupDatesPart;
        }
    }

    /// <summary>
    /// Defines column used in Group By operations and how this column should be calculated.
    /// </summary>
    public class GroupByValue
    {
        /// <summary>
        /// Gets or sets the name of the column.
        /// </summary>
        /// <value>
        /// The name of the column.
        /// </value>
        public string ColumnName { get; set;}
        
        /// <summary>
        /// Gets or sets the display name of the column.
        /// </summary>
        /// <value>
        /// The display name.
        /// </value>
        public string DisplayName { get; set; }
        
        /// <summary>
        /// Gets or sets the group by function.
        /// </summary>
        /// <value>
        /// The group by function.
        /// </value>
        public GroupByFunctions GroupByFunction { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="GroupByValue"/> class.
        /// </summary>
        public GroupByValue()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="GroupByValue" /> class.
        /// </summary>
        /// <param name="columnName">Name of the column.</param>
        /// <param name="displayName">Name of the display.</param>
        /// <param name="groupFunction">The group function.</param>
        public GroupByValue(string columnName, string displayName, GroupByFunctions groupFunction)
        {
            ColumnName = columnName;
            DisplayName = displayName;
            GroupByFunction = groupFunction;
        }
    }

    /// <summary>
    /// Defines Group BY operation.
    /// </summary>
    public class GroupByOperations
    {
        /// <summary>
        /// Gets or sets the group by columns.
        /// </summary>
        /// <value>
        /// The group by columns.
        /// </value>
        public IList<GroupColumn> GroupByColumns { get; set; }
        /// <summary>
        /// Gets or sets the pivot columns.
        /// </summary>
        /// <value>
        /// The pivot columns.
        /// </value>
        public IList<GroupColumn> PivotColumns { get; set; }
        /// <summary>
        /// Gets or sets the group values.
        /// </summary>
        /// <value>
        /// The group values.
        /// </value>
        public IList<GroupByValue> GroupValues { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="GroupByOperations"/> class, grouping by nothing.
        /// </summary>
        public GroupByOperations()
        {
            GroupByColumns = new List<GroupColumn>();
            PivotColumns = new List<GroupColumn>();
            GroupValues = new List<GroupByValue>();
        }
    }
}
