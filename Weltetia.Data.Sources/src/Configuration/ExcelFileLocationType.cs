namespace Weltetia.Data.Sources.Configuration
{
    /// <summary>
    /// Excel file location type
    /// </summary>
    /// <remarks>SharePoint data source plugin.</remarks>
    public enum ExcelFileLocationType
    {
        CurrentSite = 0,
        Network = 1,
    }
}
