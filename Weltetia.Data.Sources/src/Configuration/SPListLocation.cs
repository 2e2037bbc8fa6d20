namespace Weltetia.Data.Sources.Configuration
{
    /// <summary>
    /// Spolist location
    /// </summary>
    /// <remarks>SharePoint data source plugin.</remarks>
    public enum SPListLocation
    {
        CurrentSite = 0,
        DifferentSite = 1,
        Url = 2,
    }
}
