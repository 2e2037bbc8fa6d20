namespace Weltetia.Data.Sources.Operations
{

    /// <summary>
    /// Filter type.
    /// </summary>
    /// <remarks>SharePoint data source plugin.</remarks>
    public enum FilterType
    {
        Static = 0,
        Dynamic = 1,
        WebPartConnection = 2,
        Drilldown = 3,
        DashboardFilters = 4
    }
}
