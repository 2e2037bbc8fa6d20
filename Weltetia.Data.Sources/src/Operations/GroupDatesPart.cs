namespace Weltetia.Data.Sources.Operations
{
    /// <summary>
    /// Group dates part enum
    /// </summary>
    /// <remarks> SharePoint data source plugin.</remarks>
    public enum GroupDatesPart
    {
        None = 0,
        Year = 1,
        Quarter = 2,
        Month = 3,
        Day = 4,
        Hour = 5,
        Minute = 6,
        HalfYear = 7
    }
}
