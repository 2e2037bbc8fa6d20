/*
 * Pairs a dynamic filter type with the list of fields the filter shows.
 */
using System.Collections.Generic;

namespace Weltetia.Charts.DAL.Charts
{
    public class DynamicFilterConfiguration
    {
        #region  Constructors

        public DynamicFilterConfiguration()
        {
            FilterType = DynamicFilterType.None;
            // Starts as null, not as an empty list, so code reading it must check for null before
            // iterating.
            FilterViewFields = null;
        }

        #endregion

        #region  Public Properties

        public DynamicFilterType FilterType { get; set; }
        public IList<string> FilterViewFields { get; set; }

        #endregion
    }
}
