namespace Weltetia.Data.Sources.Configuration
{
    
    /// <summary>
    /// Csv file location type enum.
    /// </summary>
    /// <remarks>SharePoint data source plugin.</remarks>
    public enum CsvFileLocationType
    {
        HostedOnWeb = 0,
        StaticCsvData = 1
    }
}
