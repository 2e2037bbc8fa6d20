using System.Collections.Generic;
using Weltetia.Data.Sources.Operations;

namespace Weltetia.DashboardFilters
{
    public class DashboardFiltersConfiguration
    {
        /// <summary>
        /// The filters web part the configuration belongs to.
        /// </summary>
        public string WebPartID { get; set; }

        /// <summary>
        /// The Kendo theme the filters render with.
        /// </summary>
        public string SelectedTheme { get; set; }

        /// <summary>
        /// Filters[FilterID]
        /// </summary>
        public Dictionary<string, DashboardFilter> Filters { get; set; }

        public DashboardFiltersConfiguration()
        {
            Filters = new Dictionary<string, DashboardFilter>();
        }
    }

    public class DashboardFilter
    {
        public FilterType FilterType { get; set; }

        /// <summary>
        /// The data parts' fields the filter's values come from and apply to.
        /// </summary>
        public List<FilterConnection> Connections { get; set; }

        public CurrentUserFilterMode CurrentUserMode { get; set; }

        public string CurrentUserCustomProperty { get; set; }

        public string QueryStringParameterName { get; set; }

        public string MultiplePhraseDelimiter { get; set; }

        /// <summary>
        /// The date parts a date drop-down offers, outermost first (e.g. Year, Month).
        /// </summary>
        public List<GroupDatesPart> DropdownDateFieldComponents { get; set; }

        public DashboardFilter()
        {
            Connections = new List<FilterConnection>();
        }
    }

    /// <summary>
    /// A filter's field in one data part (chart or grid) of the page.
    /// </summary>
    public class FilterConnection : FilterProperties
    {
        public string WebPartID { get; set; }
    }

    public enum FilterType
    {
        Text,
        Date,
        Number,
        CurrentUser,
        QueryString
    }

    public enum CurrentUserFilterMode
    {
        Username,
        Custom
    }
}
