namespace Weltetia.Data.Sources.Configuration
{
    /// <summary>
    /// SQL Data source type
    /// </summary>
    /// <remarks>SharePoint data source plugin.</remarks>
    public enum SQLDataSourceType
    {
        Table = 0,
        View = 1,
        Query = 2,
    }
}
