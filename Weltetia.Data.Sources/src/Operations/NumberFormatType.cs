namespace Weltetia.Data.Sources.Operations
{
    /// <summary>
    /// Number format enum
    /// </summary>
    /// <remarks> SharePoint data source plugin.</remarks>
    public enum NumberFormatType
    {
        None = 0,
        Regular = 1,
        European = 2
    }
}
