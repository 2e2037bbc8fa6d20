/*
 * GUID-form string constants grouped by product. Charts has two entries, one named as a flag.
 */
namespace Weltetia.Licensing.Globals
{
    internal static class WeltetiaLicensingPersistedObjectId
    {
        public const string WeltetiaChartsFlag = "4b4eb35e-3a41-434a-b8e0-458d3cfa46e5";
        public const string WeltetiaCharts = "9db29dc4-693d-4cff-954b-0a3097cf3d9b";
        public const string WeltetiaGrid = "c7430d2c-847c-48dc-92d0-e5cbaba23ef0";
        public const string WeltetiaFilter = "a5df4bb0-da55-4b9b-844f-e5460fd7ba6c";
    }
}
