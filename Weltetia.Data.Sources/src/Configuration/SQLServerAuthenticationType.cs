namespace Weltetia.Data.Sources.Configuration
{
    /// <summary>
    /// Sql server authentication type
    /// </summary>
    /// <remarks>SharePoint data source plugin.</remarks>
    public enum SQLServerAuthenticationType
    {
        None = 0,
        SQLAuth = 1,
        WindowsAuth = 2,
        DomainAuth = 3
    }
}
