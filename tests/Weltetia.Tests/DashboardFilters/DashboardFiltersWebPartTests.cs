/*
 * Drives the dashboard filters web part on a hosted site through page requests and its request
 * handler. Filters connect to other parts by web part id, so the tests first configure a data
 * grid, and sometimes a chart, on the Sales list. They then save filter configurations and check
 * the rendered page, the distinct values a text filter offers and how the saved filters change the
 * grid's rows. The helpers and constants at the end build the query strings the tests share.
 */
using System.Text.RegularExpressions;
using Weltetia.Tests.Charts;
using Xunit;

namespace Weltetia.Tests.DashboardFilters
{
    public class DashboardFiltersWebPartTests
    {
        [Fact]
        public void AnUnconfiguredPartOffersTheWizardUntilTheTrialExpires()
        {
            HostedSite site = HostedSite.Start();
            string page = site.Get("default.aspx", "");
            // Until configured, the part links to its wizard, passing its own id and its panel's
            // id.
            Assert.Contains("These dashboard filters are not configured yet. <a href=\"#\" onclick=\"Weltetia_DashboardFilters_ShowWizardWindow('g_filters1', 'g_filters1_ctl00_dashboardFiltersPanel'", page);

            // After expiry the wizard call must be gone and the edit menu must open the
            // trial-expired window; quotes inside onclick come HTML-encoded as &#39;.
            site.ExpireTrial();
            page = site.Get("default.aspx", "");

            Assert.DoesNotContain("Weltetia_DashboardFilters_ShowWizardWindow", page);
            Assert.Contains("onclick=\"CCSP.ShowTrialExpiredWindow(&#39;WP_Menu_DashboardFilters_Edit&#39;, 1);\">Edit Dashboard Filters", page);
        }

        [Fact]
        public void RequestHandlerSavesATextFilterOnTheGridThenGivesItsFieldsDistinctValues()
        {
            HostedSite site = HostedSite.Start();
            site.Get("default.aspx", "");
            // First saved without a list; GetSPLists then returns Key and Value pairs, and the
            // regex takes the Value of Sales for the second save.
            SaveGrid(site, string.Empty);
            string list = Regex.Match(site.Get(Grid, "Method=GetSPLists&WebPartId=g_grid1&HostURL=/default.aspx"), "\"Key\":\"Sales\",\"Value\":\"([^\"]+)\"").Groups[1].Value;
            SaveGrid(site, ",\"ListId\":\"" + list + "\"");

            // Returns the parts on the page a filter can connect to; the grid must appear with its
            // type and title.
            string webParts = site.Get(Filters, "Method=GetWizardConfiguration&" + Part);
            string saved = site.Get(Filters, "Method=SaveConfiguration&" + Part + "&configuration=" + System.Uri.EscapeDataString(
                "{\"WebPartID\":\"g_filters1\",\"Filters\":{\"f1\":{\"FilterType\":0,\"Connections\":[{\"WebPartID\":\"g_grid1\",\"ConnectionField\":\"Region\"}]}}}"));
            // The expected answer ends with an alphabetical array holding each region once.
            string values = site.Get(Filters, "Method=GetTextDistinctValues&FilterID=f1&" + Part);

            Assert.Contains("{\"WebPartID\":\"g_grid1\",\"WebPartType\":\"Data Grid\",\"WebPartTitle\":\"Sales grid\"}", webParts);
            Assert.Contains("\"ConnectionField\":\"Region\"", saved);
            Assert.EndsWith("[\"East\",\"North\",\"South\",\"West\"]", values);
            // Once saved, the page carries the filters' render call.
            Assert.Contains("weltetia_renderDashboardFilters(", site.Get("default.aspx", ""));
        }

        [Fact]
        public void SavingTheFiltersWithoutTheQueryStringFilterGivesTheGridAllItsRowsBack()
        {
            HostedSite site = HostedSite.Start();
            ConfigureGrid(site);
            // ConsumedQuery carries region=North, the value a query-string filter named "region"
            // would receive.
            string rows = "Method=GetDataGridJSON&WebPartId=g_grid1&HostURL=/default.aspx&ConsumedQuery=" + System.Uri.EscapeDataString("[{\"parameter\":\"region\",\"value\":\"North\"}]");

            // With the query-string filter q1 connected to Region, the grid keeps 2 rows.
            SaveFilters(site, "\"q1\":{\"FilterType\":4,\"QueryStringParameterName\":\"region\",\"Connections\":[{\"WebPartID\":\"g_grid1\",\"ConnectionField\":\"Region\"}]}");
            Assert.Equal(2, Regex.Matches(site.Get(Grid, rows), "\"ID\":").Count);

            // SaveFilters sends the whole Filters object, so this save replaces q1 with a plain
            // text filter, and the same request then returns all 6 rows.
            SaveFilters(site, "\"f1\":{\"FilterType\":0,\"Connections\":[{\"WebPartID\":\"g_grid1\",\"ConnectionField\":\"Region\"}]}");
            Assert.Equal(6, Regex.Matches(site.Get(Grid, rows), "\"ID\":").Count);
        }

        [Fact]
        public void AFilterOnTheChartsRenderedDataNarrowsTheDistinctValuesByTheChartsSums()
        {
            HostedSite site = HostedSite.Start();
            string list = ConfigureGrid(site);
            site.Get("_layouts/Weltetia/DataParts/Charts/WebService.aspx", "method=SaveProviderConfiguration&webPartId=g_chart1&HostURL=/default.aspx&configuration=" + System.Uri.EscapeDataString(
                "{\"Name\":\"g_chart1\",\"WebPartId\":\"g_chart1\",\"Type\":0,\"EntityScope\":\"1\",\"Entity\":\"" + list + "\",\"ViewFields\":[\"Region\",\"Amount\"],\"GroupBy\":{\"ColumnName\":\"Region\",\"Functions\":[{\"ColumnName\":\"Amount\",\"Function\":3}]}}"));
            // ApplyFilterOnRenderedData is set on the connection to the chart rather than to the
            // grid.
            SaveFilters(site, "\"f1\":{\"FilterType\":0,\"Connections\":[{\"WebPartID\":\"g_chart1\",\"ConnectionField\":\"Region\",\"ApplyFilterOnRenderedData\":true}]}");

            // The third argument becomes the Cookie header: a cookie named after the filters part,
            // holding a rendered-data filter on the chart's Amount with value 200; only North and
            // South are expected to remain.
            string values = site.Get(Filters, "Method=GetTextDistinctValues&FilterID=f1&" + Part, "collab_g_filters1_filterOnSource=" +
                "[{\"WebPartID\":\"g_chart1\",\"Filters\":[{\"ColumnName\":\"Amount\",\"OperationType\":3,\"FilterValue\":{\"Values\":[\"200\"],\"ValueType\":\"Number\"},\"ApplyFilterOnRenderedData\":true}]}]");

            Assert.EndsWith("[\"North\",\"South\"]", values);
        }

        /// <summary>
        /// Same grid setup as the second test; returns the Sales list id, or an empty string if the
        /// regex finds no match, since it needs Key before Value and no quote inside the id.
        /// </summary>
        private static string ConfigureGrid(HostedSite site)
        {
            site.Get("default.aspx", "");
            SaveGrid(site, string.Empty);
            string list = Regex.Match(site.Get(Grid, "Method=GetSPLists&WebPartId=g_grid1&HostURL=/default.aspx"), "\"Key\":\"Sales\",\"Value\":\"([^\"]+)\"").Groups[1].Value;
            SaveGrid(site, ",\"ListId\":\"" + list + "\"");
            return list;
        }

        /// <summary>
        /// Wraps raw JSON members such as "f1":{...} into the filters part's configuration.
        /// </summary>
        private static void SaveFilters(HostedSite site, string filters)
        {
            site.Get(Filters, "Method=SaveConfiguration&" + Part + "&configuration=" + System.Uri.EscapeDataString("{\"WebPartID\":\"g_filters1\",\"Filters\":{" + filters + "}}"));
        }

        /// <summary>
        /// listSettings is spliced in after ListLocation inside SPListConfiguration, so it must be
        /// empty or begin with a comma.
        /// </summary>
        private static void SaveGrid(HostedSite site, string listSettings)
        {
            site.Get(Grid, "Method=SaveConfiguration&wizardStepNumber=0&getConfigResponse=1&WebPartId=g_grid1&HostURL=/default.aspx&configuration=" + System.Uri.EscapeDataString(
                "{\"DataGridConfiguration\":{\"WebPartID\":\"g_grid1\"},\"DataSourceConfiguration\":{\"Type\":0,\"DataSourceUniqueKey\":\"g_grid1\",\"SPListConfiguration\":{\"ListLocation\":0" + listSettings + "}}}"));
        }

        private const string Grid = "_layouts/Weltetia/DataParts/DataGrid/WebService.aspx";
        private const string Filters = "_layouts/Weltetia/DataParts/DashboardFilters/DashboardFiltersWebRequestHandler.aspx";
        private const string Part = "WebPartId=g_filters1&HostURL=/default.aspx";
    }
}
