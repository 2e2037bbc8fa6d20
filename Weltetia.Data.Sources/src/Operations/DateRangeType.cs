namespace Weltetia.Data.Sources.Operations
{
    /// <summary>
    /// Different date range types
    /// </summary>
    /// <remarks> SharePoint data source plugin.</remarks>
    public enum DateRangeType
    {
        None = -1,
        Today = 0,
        ThisWeekSunToday = 1,
        ThisWeekMonToday = 2,
        ThisMonth = 3,
        ThisQuarter = 4,
        ThisYear = 5,
        Days = 6,
        WeeksSunSat = 7,
        WeeksMonSun = 8,
        BusinessWeeksMonFri = 9,
        Months = 10,
        Quarters = 11,
        Years = 12
    }
}
