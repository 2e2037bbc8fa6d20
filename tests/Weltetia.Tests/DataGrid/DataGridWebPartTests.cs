/*
 * Drives the data grid web part on a hosted site through its web service, configuring it and
 * reading its rows back as JSON. The tests cover date and current-user filters, a data source
 * taken from a connected part, a run of wizard steps and trial expiry on the page. Most tests
 * first save the grid without a list, look up the Sales list id with GetSPLists and save again
 * with that id; ConfigureOnSales and Save hold this sequence. Row checks either count "ID"
 * occurrences or list the ids in response order.
 */
using System;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Weltetia.Tests.Charts;
using Xunit;

namespace Weltetia.Tests.DataGrid
{
    public class DataGridWebPartTests
    {
        private const string Service = "_layouts/Weltetia/DataParts/DataGrid/WebService.aspx";
        private const string Part = "WebPartId=g_grid1&HostURL=/default.aspx";

        [Fact]
        public void RequestHandlerConfiguresTheGridOnAListThenReturnsItsRows()
        {
            HostedSite site = HostedSite.Start();
            site.Get("default.aspx", "");
            Save(site, string.Empty, string.Empty);
            string list = Regex.Match(site.Get(Service, "Method=GetSPLists&" + Part), "\"Key\":\"Sales\",\"Value\":\"([^\"]+)\"").Groups[1].Value;

            // This save passes getConfigResponse=1, and its response must report success.
            string saved = Save(site, ",\"ListId\":\"" + list + "\"", "&getConfigResponse=1");
            string rows = site.Get(Service, "Method=GetDataGridJSON&" + Part);

            Assert.Contains("\"Successful\":\"true\"", saved);
            Assert.Equal(6, Regex.Matches(rows, "\"ID\":").Count);
            Assert.Contains("\"Title\":\"Order 3\"", rows);
            // One row must be North with Amount serialized as 200.0 and Units 5, in that field
            // order.
            Assert.Contains("\"Region\":\"North\",\"Amount\":200.0,\"Units\":5", rows);
            Assert.Contains("weltetia_renderGrid(", site.Get("default.aspx", ""));
        }

        [Fact]
        public void ADateFilterKeepsTheRowsOfTheChosenQuarterOrMonths()
        {
            HostedSite site = HostedSite.Start();
            ConfigureOnSales(site);

            // Expected ids are in response order: the quarter value keeps rows 1 to 4, and the two
            // month values keep 2, 3, 5 and 6.
            Assert.Equal("1 2 3 4", Ids(site.Get(Service, "Method=GetDataGridJSON&" + Part + "&collabFilter=" + DateFilter("{\"Key\":2,\"Value\":\"Q1'2026\"}"))));
            Assert.Equal("2 3 5 6", Ids(site.Get(Service, "Method=GetDataGridJSON&" + Part + "&collabFilter=" + DateFilter("{\"Key\":3,\"Value\":\"Feb'2026\"},{\"Key\":3,\"Value\":\"Apr'2026\"}"))));
        }

        /// <summary>
        /// The date parts form a JSON array that JsonConvert.ToString turns into one escaped
        /// string, so Values holds a string, not nested objects; Key is 2 for the quarter and 3 for
        /// the months in these calls.
        /// </summary>
        private static string DateFilter(string dateParts)
        {
            return Uri.EscapeDataString("[{\"filter\":{\"OperationType\":15,\"ColumnName\":\"OrderDate\",\"FilterValue\":{\"ValueType\":\"DateTime\",\"Values\":[" + JsonConvert.ToString("[" + dateParts + "]") + "]}}}]");
        }

        /// <summary>
        /// Joins the numbers after each "ID": in response order, e.g. "2 3 5 6".
        /// </summary>
        private static string Ids(string rows)
        {
            return string.Join(" ", Regex.Matches(rows, "\"ID\":(\\d+)").Cast<Match>().Select(m => m.Groups[1].Value));
        }

        [Fact]
        public void TheGroupingStepWithNoGroupingSavesTheConfigurationAsTheSelectFieldsStepHandsItBack()
        {
            HostedSite site = HostedSite.Start();
            string list = ConfigureOnSales(site);
            string fields = site.Get(Service, "Method=SaveConfiguration&wizardStepNumber=2&getConfigResponse=1&" + Part + "&configuration=" + Uri.EscapeDataString(
                "{\"DataGridConfiguration\":{\"WebPartID\":\"g_grid1\"},\"DataSourceConfiguration\":{\"Type\":0,\"DataSourceUniqueKey\":\"g_grid1\",\"SelectedFields\":[\"Title\",\"Amount\"],\"SPListConfiguration\":{\"ListId\":\"" + list + "\"}}}"));
            // The response's JSON starts at its first brace; its Settings property is itself a
            // JSON string and is parsed a second time.
            JObject settings = JObject.Parse((string)JObject.Parse(fields.Substring(fields.IndexOf('{')))["Settings"]);

            // Step 3 gets the settings as step 2 returned them, with DataSource moved under
            // DataSourceConfiguration; it is sent by POST, and the answer is decoded as UTF-8
            // before the success check.
            byte[] grouping = site.Post(Service, "Method=SaveConfiguration&wizardStepNumber=3&getConfigResponse=1&" + Part + "&configuration=" + Uri.EscapeDataString(
                new JObject { ["DataGridConfiguration"] = settings["DataGridConfiguration"], ["DataSourceConfiguration"] = settings["DataSource"] }.ToString()));

            Assert.Contains("\"Successful\":\"true\"", Encoding.UTF8.GetString(grouping));
        }

        /// <summary>
        /// Same sequence as the first test; returns the Sales list id, or an empty string if the
        /// lookup regex finds nothing.
        /// </summary>
        private static string ConfigureOnSales(HostedSite site)
        {
            site.Get("default.aspx", "");
            Save(site, string.Empty, string.Empty);
            string list = Regex.Match(site.Get(Service, "Method=GetSPLists&" + Part), "\"Key\":\"Sales\",\"Value\":\"([^\"]+)\"").Groups[1].Value;
            Save(site, ",\"ListId\":\"" + list + "\"", "&getConfigResponse=1");
            return list;
        }

        [Fact]
        public void TheCurrentUserFilterKeepsTheRowsOfTheCurrentUser()
        {
            HostedSite site = HostedSite.Start();
            string list = ConfigureOnSales(site);

            // Step 1 keeps Title and Owner and filters Owner by the current user, with
            // ColumnConfigurations sent empty.
            site.Get(Service, "Method=SaveConfiguration&wizardStepNumber=1&" + Part + "&configuration=" + System.Uri.EscapeDataString(
                "{\"DataGridConfiguration\":{\"WebPartID\":\"g_grid1\",\"ColumnConfigurations\":{}},\"DataSourceConfiguration\":{\"Type\":0,\"DataSourceUniqueKey\":\"g_grid1\",\"SPListConfiguration\":{\"ListLocation\":0,\"ListId\":\"" + list +
                "\"},\"SelectedFields\":[\"Title\",\"Owner\"],\"FilterOperations\":[{\"ColumnName\":\"Owner\",\"FilterValue\":{\"ValueType\":\"currentuser\"}}]}}"));
            string rows = site.Get(Service, "Method=GetDataGridJSON&" + Part);

            // All three remaining rows must have the Owner value the test expects for the current
            // user.
            Assert.Equal(3, Regex.Matches(rows, "\"Owner\":\"admin\"").Count);
            Assert.Equal(3, Regex.Matches(rows, "\"ID\":").Count);
        }

        /// <summary>
        /// response is inserted right after the step number, e.g. "&amp;getConfigResponse=1";
        /// listSettings follows ListLocation, so it must be empty or begin with a comma.
        /// </summary>
        private static string Save(HostedSite site, string listSettings, string response)
        {
            return site.Get(Service, "Method=SaveConfiguration&wizardStepNumber=0" + response + "&" + Part + "&configuration=" + System.Uri.EscapeDataString(
                "{\"DataGridConfiguration\":{\"WebPartID\":\"g_grid1\"},\"DataSourceConfiguration\":{\"Type\":0,\"DataSourceUniqueKey\":\"g_grid1\",\"SPListConfiguration\":{\"ListLocation\":0" + listSettings + "}}}"));
        }

        [Fact]
        public void SeededConnectionHandsTheProvidersTableToTheConsumingGrid()
        {
            HostedSite site = HostedSite.Start();
            site.Get("sales.aspx", "");
            const string consumer = "WebPartId=g_grid2&HostURL=/sales.aspx";
            // Data source type 6 points the consumer g_grid2 at the part g_table1 on the same
            // page, so its rows come from that provider's table.
            site.Get(Service, "Method=SaveConfiguration&wizardStepNumber=0&" + consumer + "&configuration=" + System.Uri.EscapeDataString(
                "{\"DataGridConfiguration\":{\"WebPartID\":\"g_grid2\"},\"DataSourceConfiguration\":{\"Type\":6,\"DataSourceUniqueKey\":\"g_grid2\",\"ConnectableWebPartConfiguration\":{\"WebPartURL\":\"/sales.aspx\",\"WebPartID\":\"g_table1\"}}}"));

            string rows = site.Get(Service, "Method=GetDataGridJSON&" + consumer);

            // Three rows are expected, one of them South with Amount 230.0.
            Assert.Equal(3, Regex.Matches(rows, "\"Region\":").Count);
            Assert.Contains("\"Region\":\"South\",\"Amount\":230.0", rows);
        }

        [Fact]
        public void AnExpiredTrialOpensTheTrialExpiredWindowInsteadOfTheWizard()
        {
            HostedSite site = HostedSite.Start();
            // An unconfigured grid's page carries the wizard call until the trial expires.
            Assert.Contains("Weltetia_DataGrid_ShowWizardWindow", site.Get("default.aspx", ""));

            site.ExpireTrial();
            string page = site.Get("default.aspx", "");

            // After expiry the wizard call must be gone, and the edit menu must open the
            // trial-expired window instead.
            Assert.DoesNotContain("Weltetia_DataGrid_ShowWizardWindow", page);
            Assert.Contains("onclick=\"CDG.ShowTrialExpiredWindow(&#39;WP_Menu_DataGrid_Edit&#39;,1,", page);
        }
    }
}
