namespace Weltetia.Data.Sources.Operations
{

    /// <summary>
    /// Sort direction
    /// </summary>
    /// <remarks>SharePoint data source plugin.</remarks>
    public enum SortOrder
    {
        Ascending = 14,
        Descending = 15
    }
}
