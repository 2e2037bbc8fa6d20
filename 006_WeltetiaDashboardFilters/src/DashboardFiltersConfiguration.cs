namespace Weltetia.DashboardFilters
{
    public class DashboardFiltersConfiguration
    {
        /// <summary>
        /// The Kendo theme the filters render with.
        /// </summary>
        public string SelectedTheme { get; set; }
    }
}
