/*
 * Pairs one FilterOperation with a boolean flag; neither property has validation or logic.
 */
using Weltetia.Data.Sources.Operations;

namespace Weltetia.DataGrid
{
    public class ConsumedWeltetiaDashboardFilters
    {
        public FilterOperation filter { get; set; }
        public bool applyFilterOnRenderedField { get; set; }

    }
}
