namespace Weltetia.Data.Sources.Operations
{

    /// <summary>
    /// Group by functions
    /// </summary>
    /// <remarks>SharePoint data source plugin.</remarks>
    public enum GroupByFunctions
    {
        None = -1,
        Min = 0,
        Max = 1,
        Average = 2,
        Sum = 3,
        Count = 4,
        Variance = 5,
        StdDev = 6
    }
}
