namespace Weltetia.Data.Sources.Operations
{
    /// <summary>
    /// Top value format enum
    /// </summary>
    /// <remarks> SharePoint data source plugin.</remarks>
    public enum TopValueFormat
    {
        None = 0,
        Records = 1,
        Percentage = 2
    }
}
