using System.Collections.Generic;
using Weltetia.Data.Sources.Operations;

namespace Weltetia.DataGrid.Components
{
    /// <summary>
    /// Row Conditional Formatting class.
    /// </summary>
    public class RowConditionalFormatting
    {
        /// <summary>
        /// Gets or sets the conditions.
        /// </summary>
        /// <value>
        /// The conditions.
        /// </value>
        public IList<FilterOperation> Conditions { get; set; }

        /// <summary>
        /// Gets or sets the row style.
        /// </summary>
        /// <value>
        /// The row style.
        /// </value>
        public GridStyleComponent RowStyle { get; set; }

        public RowConditionalFormatting()
        {
            
        }

        public RowConditionalFormatting(IList<FilterOperation> conditions, GridStyleComponent rowStyle)
        {
            Conditions = conditions;
            RowStyle = rowStyle;
        }
    }
}
