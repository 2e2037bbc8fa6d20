/*
 * Fixed name strings for the Charts, Grid and Filter products, visible only inside this assembly.
 */
namespace Weltetia.Licensing.Globals
{
    internal static class WeltetiaLicensingPersistedObjectName
    {
        public const string WeltetiaCharts = "WeltetiaLicenseKeys";
        public const string WeltetiaGrid  = "WeltetiaDataGrid";
        public const string WeltetiaFilter = "WeltetiaFilterWebPart";
    }
}
