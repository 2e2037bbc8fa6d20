using Weltetia.Data.Sources.Operations;

namespace Weltetia.DataGrid.Components
{
    /// <summary>
    /// Column Conditional Formatting class.
    /// </summary>
    public class ColumnConditionalFormating
    {
        /// <summary>
        /// Gets or sets the condition.
        /// </summary>
        /// <value>
        /// The condition.
        /// </value>
        public FilterOperation Condition { get; set; }

        /// <summary>
        /// Gets or sets the style.
        /// </summary>
        /// <value>
        /// The style.
        /// </value>
        public GridStyleComponent Style { get; set; }

        public ColumnConditionalFormating(FilterOperation condition, GridStyleComponent style)
        {
            Condition = condition;
            Style = style;
        }
    }
}
