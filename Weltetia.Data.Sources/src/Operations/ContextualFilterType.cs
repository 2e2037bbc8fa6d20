namespace Weltetia.Data.Sources.Operations
{

    /// <summary>
    /// Contextual Filter Type
    /// </summary>
    /// <remarks>SharePoint data source plugin.</remarks>
    public enum ContextualFilterType
    {
        CurrentUser = 0,
        CurrentUserProperty = 1,
        TextQueryString = 2

    }
}
