namespace Weltetia.Data.Sources.Configuration
{
    /// <summary>
    /// Excel Range Selection Type
    /// </summary>
    /// <remarks>SharePoint data source plugin.</remarks>
    public enum ExcelRangeSelectionType
    {
        WorkSheet = 0,
        NamedRange = 1,
    }
}
