/*
 * Builds the JavaScript the filters web part emits: the call that opens the wizard, the
 * trial-expired call it shares with the chart code, and a block that sizes the filters panel to
 * the space left inside the web part.
 */
using System;
using System.Text;
using System.Web.UI.WebControls;
using Weltetia.Common.Utils;

namespace Weltetia.DashboardFilters
{
    /// <summary>
    /// The JavaScript calls the filters web part emits; the filters' client script defines the
    /// functions.
    /// </summary>
    public static class DashboardFilterScripts
    {
        public static string GetShowWizardScript(string webPartID, string dashboardFiltersPanelID, string webServiceUrl, string labelID, string evaluationTitle, int licenseMode, string pageUrl, string width, bool isEditMode, string pageCheckoutStatus)
        {
            // licenseMode is written inside quotes, so the client receives it as a string, while
            // isEditMode becomes a bare true or false.
            return string.Format("Weltetia_DashboardFilters_ShowWizardWindow('{0}', '{1}', '{2}', '{3}', '{4}', '{5}', '{6}', '{7}', {8}, '{9}')", webPartID, dashboardFiltersPanelID, webServiceUrl, labelID, evaluationTitle, licenseMode, pageUrl, width, isEditMode ? "true" : "false", pageCheckoutStatus);
        }

        public static string GetShowTrialExpiredWindow(string WPMenu, int serverStatus)
        {
            return ScriptUtils.GetShowTrialExpiredWindow(WPMenu, serverStatus);
        }

        /// <summary>
        /// The panel gets the given height minus the activation label's height (0 when the label is
        /// hidden) and the edit container's height plus 6. With height 400, a 20 pixel label and a
        /// 30 pixel container, that is 400-(20+36) = 344. The variable names are built from the
        /// element ids, so each id must be valid inside a JavaScript identifier.
        /// </summary>
        public static string GetHeightScript(Unit height, bool isActivationLabelVisible, string labelActivationID, string dashboardFiltersPanelID, string editFilterContainerID)
        {
            var script = new StringBuilder();
            script.AppendLine("{");
            script.AppendFormat(isActivationLabelVisible ? "var {0}_height = CCSP.jQuery('#{0}').height();" : "var {0}_height = 0;", labelActivationID);
            script.AppendFormat("var {0}_height = CCSP.jQuery('#{0}').height() + 6;", editFilterContainerID);
            script.AppendLine();
            script.AppendFormat("var {0}_height = {2}-({1}_height + {3}_height);", dashboardFiltersPanelID, labelActivationID, height.Value, editFilterContainerID);
            script.AppendLine();
            script.AppendFormat("CCSP.jQuery('#{0}').height({0}_height);", dashboardFiltersPanelID);
            script.AppendLine();
            script.Append(" }");
            return script.ToString();
        }
    }
}
