using Weltetia.Data.Sources.Operations;

namespace Weltetia.Charts.Business
{
    /// <summary>
    /// Information about filters exposed when consuming a dashboard
    /// </summary>
    public class ConsumedWeltetiaDashboardFilters
    {
        /// <summary>
        /// Filter to be applied
        /// </summary>
        public FilterOperation filter { get; set; }

        /// <summary>
        /// Indicates whether the filter is applied on the rendered field
        /// </summary>
        public bool applyFilterOnRenderedField { get; set; }
    }
}
