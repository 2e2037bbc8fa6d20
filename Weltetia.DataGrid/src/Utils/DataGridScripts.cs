/*
 * Builds JavaScript snippets as strings for the grid web part. They cover calls that open the
 * wizard and trial-expired windows, and a block that sets the grid panel height to a fixed total
 * minus the heights of an activation label and an edit container.
 */
using System;
using System.Text;
using System.Web.UI.WebControls;

namespace Weltetia.DataGrid.Utils
{
    public static class DataGridScripts
    {
        public static string GetShowWizardScript(string webPartID, string dataGridPanelID, string webServiceUrl, string labelID, string evaluationTitle, int licenseMode, string PageCheckoutStatus)
        {
            // Every argument, including the numeric licenseMode, reaches the client function as a
            // single-quoted string.
            return string.Format("Weltetia_DataGrid_ShowWizardWindow('{0}', '{1}', '{2}', '{3}', '{4}', '{5}', '{6}')", webPartID, dataGridPanelID, webServiceUrl, labelID, evaluationTitle, licenseMode, PageCheckoutStatus);
        }

        public static string GetShowTrialExpiredWindow(string WPMenu,int serverStatus)
        {
            string str = DataGridLocalizationHelper.Settings.GetLocalizedCommonString("WP_ExpiredMsg");
            // Single quotes become double quotes, and those are then XML-escaped, so the message
            // fits inside the single-quoted third argument.
            str = System.Security.SecurityElement.Escape(str.Replace("'", "\""));
            return string.Format("CDG.ShowTrialExpiredWindow('{0}',{1},'{2}');",WPMenu,serverStatus, str);

        }

        public static string GetHeightScript(Unit height, bool isActivationLabelVisible, string labelActivationID, string dataGridPanelID, string editChartContainerID)
        {
            var script = new StringBuilder();
            script.Append(Environment.NewLine);
            script.Append("{" + Environment.NewLine);
            if (isActivationLabelVisible)
            {
                // Variable names are formed by appending _height to each ID, so the IDs must be
                // valid JavaScript identifiers.
                script.AppendFormat("var {0}_height = CCSP.jQuery('#{0}').height();",labelActivationID);
            }
            else
            {
                script.AppendFormat("var {0}_height = 0;",labelActivationID);
            }
            script.AppendFormat("var {0}_height = CCSP.jQuery('#{0}').height() + 6;", editChartContainerID);
            script.Append(Environment.NewLine);
            // For example, height 400, a label of 20 and a container of 28 (34 after adding 6)
            // give 400-(20+34) = 346.
            script.AppendFormat("var {0}_height = {2}-({1}_height + {3}_height);", dataGridPanelID,labelActivationID,height.Value.ToString(),editChartContainerID);
            script.Append(Environment.NewLine);
            script.AppendFormat("CCSP.jQuery('#{0}').height({0}_height);",dataGridPanelID);
            script.Append(Environment.NewLine);
            script.AppendFormat("CCSP.jQuery('#{0}').css('top',{1}_height + {2}_height);",labelActivationID, dataGridPanelID, editChartContainerID);
            script.Append(Environment.NewLine); script.AppendLine();
            script.Append(" }");
            script.Append(Environment.NewLine);
            return script.ToString();
        }


    }
}
