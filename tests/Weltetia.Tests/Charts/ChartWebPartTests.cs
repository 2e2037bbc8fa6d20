/*
 * Drives the chart web part through pages and the web service of a hosted site started fresh in
 * each test. The Sales list's provider is saved through SaveProviderConfiguration, first without
 * an entity and then with the list found through GetEntities, before a chart configuration is
 * saved and its XML requested. Other tests cover the drill-down details page, provider names,
 * licence activation, the tool pane editor and the expired trial menu.
 */
using System;
using System.Text.RegularExpressions;
using Xunit;

namespace Weltetia.Tests.Charts
{
    public class ChartWebPartTests
    {
        /// <summary>
        /// Every service call goes to this page, with the operation named in the query string.
        /// </summary>
        private const string Service = "_layouts/Weltetia/DataParts/Charts/WebService.aspx";

        [Fact]
        public void WebServiceSavesTheConfigurationThenComputesTheChartXml()
        {
            HostedSite site = HostedSite.Start();
            string saved = SaveSalesProvider(site);
            site.Get(Service, "method=SaveChartConfiguration&webPartId=g_chart1&HostURL=/default.aspx&configuration=" + Uri.EscapeDataString(
                "{\"WebPartId\":\"g_chart1\",\"Type\":0,\"DataSets\":[{\"ColumnName\":\"Amount\"}],\"Categories\":{\"ColumnName\":\"Region\"},\"Settings\":\"{\\\"chart\\\":{\\\"data\\\":null}}\"}"));
            string xml = site.Get(Service, "GetChartXml=g_chart1&HostURL=/default.aspx");

            Assert.True(saved.Contains("\"Successful\":true"), saved);
            // North and South carry the Amount sums, 320.5 and 230.
            Assert.True(xml.Contains("<set label=\"North\" value=\"320.5\" /><set label=\"South\" value=\"230\" />"), xml);
            // An unknown method is answered with Successful false.
            Assert.Contains("\"Successful\":false", site.Get(Service, "method=NoSuchMethod&webPartId=g_chart1"));
        }

        [Fact]
        public void DrillDownDetailsChartShowsTheCategorysRowsByTheNextColumn()
        {
            HostedSite site = HostedSite.Start();
            SaveSalesProvider(site);
            site.Get(Service, "method=SaveChartConfiguration&webPartId=g_chart1&HostURL=/default.aspx&configuration=" + Uri.EscapeDataString(
                "{\"WebPartId\":\"g_chart1\",\"Type\":0,\"DataSets\":[{\"ColumnName\":\"Amount\"}],\"Categories\":{\"ColumnName\":\"Region\"}," +
                "\"DrillDown\":{\"GroupBy\":\"Title\",\"MultiLevelDrillDownConfig\":\"\"},\"Settings\":\"{\\\"chart\\\":{\\\"data\\\":null}}\"}"));

            string page = site.Get("_layouts/Weltetia/DataParts/Charts/DrillDownDetails.aspx", "webpartid=g_chart1&HostURL=/default.aspx&label=Region&value=North&series=Amount&isGetDrillDownGrouping=true");
            // The details page embeds a setDataURL call; its URL's query string is sent to the
            // service to get the drill-down XML.
            string dataUrl = Uri.UnescapeDataString(Regex.Match(page, "setDataURL\\('([^']+)'").Groups[1].Value);
            string answer = Uri.UnescapeDataString(site.Get(Service, dataUrl.Substring(dataUrl.IndexOf('?') + 1)));

            // North's rows grouped by Title: Order 1 (120.5) and Order 3 (200), which add up to
            // North's 320.5 in the first test.
            Assert.True(answer.Contains("<set label=\"Order 1\" value=\"120.5\" /><set label=\"Order 3\" value=\"200\" /></chart>"), answer);
        }

        [Fact]
        public void ProviderNamesListTheSavedProvider()
        {
            HostedSite site = HostedSite.Start();
            SaveProvider(site, string.Empty);

            Assert.EndsWith("[\"g_chart1\"]", site.Get(Service, "method=GetProviderNames&webPartId=g_chart1&HostURL=/default.aspx"));
        }

        [Fact]
        public void LicenceModeFromCentralAdministrationAnswersTheActivationList()
        {
            HostedSite site = HostedSite.Start();
            // As in SaveSalesProvider, the page is requested once before the service is called.
            site.Get("default.aspx", "");

            foreach (string mode in new[] { "FreeLicense", "ProLicense" })
            {
                string answer = site.Get(Service, "method=ActLicModeFromCA&licmode=" + mode);
                Assert.True(answer.Contains("InstallationID"), answer);
            }
        }

        // The Sales list's Amount summed by Region.
        private static string SaveSalesProvider(HostedSite site)
        {
            site.Get("default.aspx", "");
            SaveProvider(site, string.Empty);
            // The entity-less provider saved above comes first; the Value of the entity named
            // Sales is then taken from GetEntities' JSON as the list's ID.
            string list = Regex.Match(site.Get(Service, "method=GetEntities&webPartId=g_chart1&name=g_chart1&HostURL=/default.aspx"), "\"Name\":\"Sales\",\"Value\":\"([^\"]+)\"").Groups[1].Value;
            return SaveProvider(site, ",\"Entity\":\"" + list + "\",\"ViewFields\":[\"Region\",\"Amount\"]," +
                "\"GroupBy\":{\"ColumnName\":\"Region\",\"Functions\":[{\"ColumnName\":\"Amount\",\"DisplayName\":\"Amount\",\"Function\":3}]}");
        }

        [Fact]
        public void TheToolPaneAppliesTheChartsEditorPartAndSavesIt()
        {
            HostedSite site = HostedSite.Start();
            Assert.Contains("<a href=\"?ToolPaneView=2&amp;WebPartID=g_chart1\">Edit Web Part</a>", site.Get("default.aspx", ""));
            string pane = site.Get("default.aspx", "ToolPaneView=2&WebPartID=g_chart1");
            string duration = "ToolPane$g_chart1_WeltetiaChartEditorPart$ctl00$txtCacheDuration";
            // The form presses OK and sets the cache duration to 30; the hidden fields are copied
            // from the pane below.
            string form = "ToolPaneView=2&WebPartID=g_chart1&ToolPane%24OK=OK&" + Uri.EscapeDataString(duration) + "=30";
            // Copies each hidden field whose name starts with two underscores, with its value,
            // from the pane's HTML into the posted form.
            foreach (Match hidden in Regex.Matches(pane, "name=\"(__\\w+)\" id=\"\\w+\" value=\"([^\"]*)\""))
                form += "&" + hidden.Groups[1].Value + "=" + Uri.EscapeDataString(hidden.Groups[2].Value);

            site.Post("default.aspx", form);

            // The reopened pane shows 30, so the posted value was applied and saved.
            Assert.Contains("value=\"30\" name=\"" + duration + "\"", site.Get("default.aspx", "ToolPaneView=2&WebPartID=g_chart1"));
        }

        private static string SaveProvider(HostedSite site, string listSettings)
        {
            return site.Get(Service, "method=SaveProviderConfiguration&webPartId=g_chart1&HostURL=/default.aspx&configuration=" + Uri.EscapeDataString(
                "{\"Name\":\"g_chart1\",\"WebPartId\":\"g_chart1\",\"Type\":0,\"EntityScope\":\"1\"" + listSettings + "}"));
        }

        [Fact]
        public void AnExpiredTrialOpensTheTrialExpiredWindowInsteadOfTheWizard()
        {
            HostedSite site = HostedSite.Start();
            Assert.Contains("CC_ShowWizardWindow", site.Get("default.aspx", ""));

            site.ExpireTrial();
            string page = site.Get("default.aspx", "");

            Assert.DoesNotContain("CC_ShowWizardWindow", page);
            // The menu carries both forms of the call: one HTML-encoded in an onclick attribute
            // and one raw, followed by return false.
            Assert.Contains("onclick=\"CCSP.ShowTrialExpiredWindow(&#39;WPMenuEdit&#39;, 1);\">Edit This Chart", page);
            Assert.Contains("onclick=\"CCSP.ShowTrialExpiredWindow('WPMenuEdit', 1);; return false;\"", page);
        }
    }
}
