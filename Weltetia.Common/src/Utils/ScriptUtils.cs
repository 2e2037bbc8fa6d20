/*
 * Builds JavaScript call statements as strings for the chart web part to emit, with one public
 * method per client function. Each method passes its arguments to Call in positional order, and
 * Call quotes and escapes them. The client functions bind by position, so the order of the
 * arguments handed to Call, not the C# parameter names, decides what each function receives.
 */
using System.Linq;
using System.Web;

namespace Weltetia.Common.Utils
{
    /// <summary>
    /// The JavaScript calls the chart web part emits to open the configuration wizard's windows;
    /// the wizard's client script defines the functions.
    /// </summary>
    public static class ScriptUtils
    {
        public static string GetShowWizardScript(string webPartID, string chartPanelID, string webServiceUrl, string removeFilterImageID, string applyFilterImageID, string filterID, string filterPanelID, string noteLabelID, string evaluationTitle, int licenseMode, string pageCheckoutStatus)
        {
            return Call("CC_ShowWizardWindow", webPartID, chartPanelID, webServiceUrl, removeFilterImageID, applyFilterImageID, filterID, filterPanelID, noteLabelID, evaluationTitle, licenseMode, pageCheckoutStatus);
        }

        public static string GetShowChartScript(string webPartID, string chartPanelID, string webServiceUrl, string removeFilterImageID, string applyFilterImageID, string filterID, string filterPanelID, string noteLabelID, string evaluationTitle, int licenseMode)
        {
            return Call("CC_ShowChartWindow", webPartID, chartPanelID, webServiceUrl, removeFilterImageID, applyFilterImageID, filterID, filterPanelID, noteLabelID, evaluationTitle, licenseMode);
        }

        /// <summary>
        /// The importer methods pass filterID before applyFilterImageID, the reverse of the wizard,
        /// chart and dynamic filter methods. A change here must follow the client function's
        /// parameter order.
        /// </summary>
        public static string GetShowImporterScript(string webPartID, string chartPanelID, string webServiceUrl, string removeFilterImageID, string filterID, string applyFilterImageID, string noteLabelID)
        {
            return Call("CC_ShowImporterWindow", webPartID, chartPanelID, webServiceUrl, removeFilterImageID, filterID, applyFilterImageID, noteLabelID);
        }

        public static string GetShowImporterChartScript(string webPartID, string chartPanelID, string webServiceUrl, string removeFilterImageID, string filterID, string applyFilterImageID, string noteLabelID)
        {
            return Call("CC_ShowImportChartWindow", webPartID, chartPanelID, webServiceUrl, removeFilterImageID, filterID, applyFilterImageID, noteLabelID);
        }

        public static string GetShowExporterChartScript(string webServiceUrl, string filterID, string webPartID)
        {
            return Call("CC_ShowExportChartWindow", webServiceUrl, filterID, webPartID);
        }

        public static string GetShowDebugInfoScript(string webPartID, string webServiceUrl)
        {
            return Call("CC_ShowDebugInfoWindow", webPartID, webServiceUrl);
        }

        public static string GetDynamicFilterScript(string webPartID, string filterID, string chartPanelID, string applyFilterImageID, string removeFilterImageID, string webServiceUrl)
        {
            return Call("CC_ShowDynamicFilterWindow", webPartID, filterID, chartPanelID, applyFilterImageID, removeFilterImageID, webServiceUrl);
        }

        public static string GetDynamicDrillChartScript(string webPartID, string chartPanelID, string chartPanelClientID, string drillChartTypeImageID, string webServiceUrl)
        {
            return Call("CC_ShowDrillChartTypeWindow", webPartID, chartPanelID, chartPanelClientID, drillChartTypeImageID, webServiceUrl);
        }

        /// <summary>
        /// Unlike the other calls, this one targets a function on the CCSP object. Its int argument
        /// is written unquoted.
        /// </summary>
        public static string GetShowTrialExpiredWindow(string webPartMenu, int wizardType)
        {
            return Call("CCSP.ShowTrialExpiredWindow", webPartMenu, wizardType);
        }

        /// <summary>
        /// Only string and int arguments are expected. An int is written bare; anything else is
        /// cast to string, which would fail for another type, encoded with
        /// HttpUtility.JavaScriptStringEncode and wrapped in single quotes. For example, Call("F",
        /// "a'b", 2) gives F('a\'b', 2); with a trailing semicolon.
        /// </summary>
        private static string Call(string function, params object[] arguments)
        {
            return function + "(" + string.Join(", ", arguments.Select(a => a is int ? a.ToString() : "'" + HttpUtility.JavaScriptStringEncode((string)a) + "'")) + ");";
        }
    }
}
