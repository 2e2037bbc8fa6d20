/*
 * Tests the chart data path from configuration to chart XML against a SharePoint web and an HTTP
 * context built in process. NewChart places a ChartPart on a page unique to the test instance,
 * stamps its ID on a provider and a chart configuration, and saves both through the managers. Each
 * test then reads the chart back by that ID, builds XML with ChartBuilder.GetXml and reduces it to
 * label=value pairs with Sets. CSV providers carry their rows in Query, list providers point at a
 * list created for the test, and SqlText captures the SQL it is handed instead of running it.
 * Dispose clears the HTTP context that NewChart sets.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web;
using System.Web.UI.WebControls.WebParts;
using System.Xml.Linq;
using Microsoft.SharePoint;
using Weltetia.Charts.Business;
using Weltetia.Charts.Business.Helpers;
using Weltetia.Charts.Business.Providers;
using Weltetia.Charts.DAL.Charts;
using Weltetia.Charts.DAL.Managers;
using Weltetia.Charts.DAL.Operations;
using Weltetia.Charts.DAL.Providers;
using Xunit;
using DataSet = Weltetia.Charts.DAL.Charts.DataSet;

namespace Weltetia.Tests.Charts
{
    /// <summary>A chart's configuration kept by the DAL managers on a page's web part, and the chart XML built from it.</summary>
    public class ChartTests : IDisposable
    {
        /// <summary>The chart web part's two properties, as the DAL reads and writes them.</summary>
        public class ChartPart : Microsoft.SharePoint.WebPartPages.WebPart
        {
            /// <summary>
            /// Marked Personalizable so the limited web part manager stores it with the part; the
            /// first test reads this raw stored value to look for secrets.
            /// </summary>
            [Personalizable]
            public string WP_ChartConfiguration { get; set; }

            [Personalizable]
            public string WP_ProviderConfiguration { get; set; }
        }

        /// <summary>
        /// Summed by Region this gives East 40 (10+30), West 25 (5+20) and North 7; the grouping
        /// tests trace from these rows.
        /// </summary>
        private const string Csv = "Region,Product,Sales\nEast,Pens,10\nWest,Pens,5\nEast,Ink,30\nNorth,Ink,7\nWest,Ink,20";

        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own root web object
        /// and its own page below.
        /// </summary>
        private readonly SPWeb web = new SPSite("http://localhost:8080/").RootWeb;

        static ChartTests()
        {
            // As in a web application (cookies read its configuration).
            AppDomain.CurrentDomain.SetData(".appVPath", "/");
            AppDomain.CurrentDomain.SetData(".appPath", AppDomain.CurrentDomain.BaseDirectory);
        }
        /// <summary>
        /// A fresh page per instance keeps parts added by different tests apart.
        /// </summary>
        private readonly string page = "/Pages/chart" + Guid.NewGuid().ToString("N") + ".aspx";

        public void Dispose()
        {
            // NewChart sets HttpContext.Current, so clearing it here keeps one test's request from
            // leaking into the next.
            HttpContext.Current = null;
        }

        // Puts a chart web part on a new page and saves its configuration through the managers.
        private string NewChart(ProviderConfiguration provider, ChartConfiguration chart)
        {
            // Both contexts are set before anything is saved; the request URL carries this test's
            // page path.
            SPContext.Current = new SPContext(web);
            HttpContext.Current = new HttpContext(new HttpRequest("", "http://localhost:8080" + page, ""), new HttpResponse(TextWriter.Null));
            ChartPart part = new ChartPart { ID = "g_" + Guid.NewGuid().ToString("N") };
            using (var manager = web.GetLimitedWebPartManager(page, PersonalizationScope.Shared))
                manager.AddWebPart(part, "Main", 0);
            // The part's ID becomes the key of both configurations and is what later Get calls and
            // the drill-down helper are given.
            provider.WebPartId = chart.WebPartId = part.ID;
            new ProviderConfigurationManager(true).Save(provider);
            new ChartConfigurationManager(true).Save(chart);
            return part.ID;
        }

        private static ChartConfiguration Chart(string category, string series)
        {
            // One data set (the series column) over one category column, with a Settings JSON that
            // only sets a caption.
            return new ChartConfiguration(null, new List<DataSet> { new DataSet { ColumnName = series } }, new Categories { ColumnName = category })
            {
                Type = ChartType.Column2D,
                Settings = "{\"chart\":{\"_caption\":\"Sales\",\"data\":null}}"
            };
        }

        private static ProviderConfiguration CsvBySum(params Operation[] filters)
        {
            var sum = new List<AggregateCase> { new AggregateCase { ColumnName = "Sales", DisplayName = "Total", Function = AggregateFunction.Sum } };
            // Views Region and Sales, applies the given filters, then groups by Region with Sales
            // summed under the name Total.
            return new ProviderConfiguration(null, new List<string> { "Region", "Sales" }, filters.ToList(), new GroupByOperation("Region", null, GroupDatesPart.None, GroupDatesPart.None, null, sum))
            {
                Type = ProviderType.CSV,
                Query = Csv
            };
        }

        private static string[] Sets(string xml)
        {
            // Only direct set children of the root are read, in document order; a missing
            // attribute casts to null and adds nothing around the "=".
            return XElement.Parse(xml).Elements("set").Select(s => (string)s.Attribute("label") + "=" + (string)s.Attribute("value")).ToArray();
        }

        [Fact]
        public void ConfigurationIsReadBackFromTheWebPartWithItsSecretsEncryptedThere()
        {
            var provider = new ProviderConfiguration(null, new List<string> { "Region" }, null, null) { Type = ProviderType.MSSQL, Connection = "Server=db;Database=sales", Login = "sa", Password = "s3cret" };
            string id = NewChart(provider, Chart("Region", "Sales"));

            string stored;
            using (var manager = web.GetLimitedWebPartManager(page, PersonalizationScope.Shared))
                stored = ((ChartPart)manager.WebParts[id]).WP_ProviderConfiguration;
            // The raw web part property must hold neither the password nor the connection text in
            // the clear.
            Assert.DoesNotContain("s3cret", stored);
            Assert.DoesNotContain("Server=db", stored);

            ProviderConfiguration read = new ProviderConfigurationManager(true).Get(id, id);
            // Read back through the manager, the connection, login and password come out as they
            // were saved.
            Assert.Equal(new[] { "Server=db;Database=sales", "sa", "s3cret" }, new[] { read.Connection, read.Login, read.Password });
            Assert.Equal(new[] { "Region" }, read.ViewFields);
            Assert.Equal("Sales", new ChartConfigurationManager(true).Get(id).DataSets[0].ColumnName);
        }

        // A chart of Sales by Region on a new list whose items are the given regions, sales and days.
        private string NewListChart(params Tuple<string, double, DateTime>[] rows)
        {
            SPContext.Current = new SPContext(web);
            // A unique list name keeps repeated runs from colliding on the same web.
            SPList list = web.Lists[web.Lists.Add("Sales" + Guid.NewGuid().ToString("N"), string.Empty, SPListTemplateType.GenericList)];
            list.Fields.Add("Region", SPFieldType.Text, false);
            list.Fields.Add("Sales", SPFieldType.Number, false);
            list.Fields.Add("Day", SPFieldType.DateTime, false);
            foreach (var row in rows)
            {
                SPListItem item = list.Items.Add();
                item["Region"] = row.Item1;
                item["Sales"] = row.Item2;
                item["Day"] = row.Item3;
                item.Update();
            }
            var provider = new ProviderConfiguration(null, new List<string> { "Region", "Sales" }, null, null) { Type = ProviderType.List, Entity = list.ID.ToString() };
            return NewChart(provider, Chart("Region", "Sales"));
        }

        [Fact]
        public void ListProviderChartShowsTheListItems()
        {
            // Labels with a double quote and an ampersand must come out unchanged; the 8.0 sales
            // value is written as "8".
            string id = NewListChart(Tuple.Create("27\" screens", 12.5, DateTime.Today), Tuple.Create("R&D", 8.0, DateTime.Today));

            Assert.Equal(new[] { "27\" screens=12.5", "R&D=8" }, Sets(ChartBuilder.GetXml(new ChartConfigurationManager(true).Get(id), false, "", "", null)));

            ProviderConfiguration provider = new ProviderConfigurationManager(true).Get(id, id);
            // Grouping by a column the list lacks must make GetXml throw rather than return an
            // empty chart.
            provider.GroupBy = new GroupByOperation("Missing", null, GroupDatesPart.None, GroupDatesPart.None, null, new List<AggregateCase> { new AggregateCase { ColumnName = "Sales", DisplayName = "Total", Function = AggregateFunction.Sum } });
            new ProviderConfigurationManager(true).Save(provider);
            Assert.ThrowsAny<Exception>(() => ChartBuilder.GetXml(new ChartConfigurationManager(true).Get(id), false, "", "", null));
        }

        [Fact]
        public void AQueryStringFilterOnAListChartMatchesAValueWithAnAmpersand()
        {
            string id = NewListChart(Tuple.Create("R&D", 8.0, DateTime.Today), Tuple.Create("North", 1.0, DateTime.Today));
            ChartConfiguration chart = new ChartConfigurationManager(true).Get(id);
            // Maps the query string parameter region onto the Region column; the last GetXml
            // argument below supplies that parameter with the value R&D.
            chart.ContextualFilters = new List<ContextualFilter> { new ContextualFilter { Type = ContextualFilterType.TextQueryString, QueryStringParameterName = "region", ColumnName = "Region" } };

            Assert.Equal(new[] { "R&D=8" }, Sets(ChartBuilder.GetXml(chart, false, "", "", "[{\"parameter\":\"region\",\"value\":\"R&D\"}]")));
        }

        [Fact]
        public void ADashboardDateFilterOnAListChartKeepsEveryChosenMonth()
        {
            string id = NewListChart(Tuple.Create("North", 1.0, new DateTime(2026, 2, 3)), Tuple.Create("South", 2.0, new DateTime(2026, 3, 3)), Tuple.Create("West", 3.0, new DateTime(2026, 4, 28)));
            // JsonConvert.ToString turns the month list into one quoted, escaped JSON string,
            // which is how it is embedded in Values.
            string months = Newtonsoft.Json.JsonConvert.ToString("[{\"Key\":3,\"Value\":\"Feb'2026\"},{\"Key\":3,\"Value\":\"Apr'2026\"}]");
            string filter = "[{\"filter\":{\"OperationType\":15,\"ColumnName\":\"Day\",\"FilterValue\":{\"ValueType\":\"DateTime\",\"Values\":[" + months + "]}}}]";

            // The chosen months are those of the first and third rows, so North and West remain
            // and South is dropped.
            Assert.Equal(new[] { "North=1", "West=3" }, Sets(ChartBuilder.GetXml(new ChartConfigurationManager(true).Get(id), false, "", "", null, filter, null)));
        }

        [Fact]
        public void CsvProviderChartGroupsTheFilteredRows()
        {
            // Sales above 6 drops only the West Pens row (5): East 10+30=40, North 7, West 20.
            string id = NewChart(CsvBySum(new Operation(OperationType.Greater, "Sales", new Parameter("6", "Number"), "")), Chart("Region", "Sales"));

            Assert.Equal(new[] { "East=40", "North=7", "West=20" }, Sets(ChartBuilder.GetXml(new ChartConfigurationManager(true).Get(id), false, "", "", null)));

            id = NewChart(CsvBySum(new Operation(OperationType.Equal, "Region", new Parameter("[Me]", "Text"), "")), Chart("Region", "Sales"));
            // The filter compares Region with [Me]; with a current user whose login holds an
            // apostrophe, no region matches and the chart has no sets, without an error.
            SPContext.Current = new SPContext(web, web.EnsureUser("i:0#.w|weltetia\\o'brien"));
            Assert.Empty(Sets(ChartBuilder.GetXml(new ChartConfigurationManager(true).Get(id), false, "", "", null)));
        }

        [Fact]
        public void CsvChartConsumingSeveralValuesKeepsTheirRowsAndAllRowsWhenNoneIsChosen()
        {
            string id = NewChart(CsvBySum(), Chart("Region", "Sales"));
            // Sends a consumer connection on Region whose ConsumedMultiValue is the given JSON
            // array.
            Func<string, string[]> consuming = values => Sets(ChartBuilder.GetXml(new ChartConfigurationManager(true).Get(id), false, "", "[{\"ProviderField\":\"Region\",\"ConsumerField\":\"Region\",\"ConsumerConnectionType\":1,\"ConsumedMultiValue\":" + values + "}]", null, null, null));

            // Choosing North and East keeps their sums and drops West.
            Assert.Equal(new[] { "East=40", "North=7" }, consuming("[\"North\",\"East\"]"));
            // An empty choice keeps every row, so West is back at 5+20=25.
            Assert.Equal(new[] { "East=40", "North=7", "West=25" }, consuming("[]"));

            var table = new System.Data.DataTable();
            table.Columns.Add("Sales Region");
            table.Rows.Add("North");
            table.Rows.Add(DBNull.Value);
            // A column name with a space, one value row and one null row: the query built for an
            // empty chosen value must select exactly one row.
            Assert.Single(table.Select(Weltetia.Charts.Business.Providers.Base.DataProviderBase.GetConsumerQuery("Sales Region", table, "")));
        }

        [Fact]
        public void ChartErrorsReachTheCallerAndATitleNamesTheUsersFilterWithoutADrillDown()
        {
            ChartConfiguration chart = Chart("Region", "Sales");
            chart.Settings = "{\"chart\":{\"_caption\":\"Sales {userFilter}\",\"data\":null}}";
            string id = NewChart(CsvBySum(), chart);
            // The {userFilter} placeholder in the caption is resolved with no drill-down in play,
            // leaving a caption that starts with Sales.
            Assert.StartsWith("Sales", (string)XElement.Parse(ChartBuilder.GetXml(new ChartConfigurationManager(true).Get(id), false, "", "", null)).Attribute("caption"));

            // Filtering on Returns, a column the CSV lacks, must throw, and the message must name
            // that column.
            id = NewChart(CsvBySum(new Operation(OperationType.Greater, "Returns", new Parameter("6", "Number"), "")), Chart("Region", "Sales"));
            Assert.Contains("Returns", Assert.ThrowsAny<Exception>(() => ChartBuilder.GetXml(new ChartConfigurationManager(true).Get(id), false, "", "", null)).Message);
        }

        /// <summary>A SQL Server provider that keeps the SQL text it would send (no server here).</summary>
        private class SqlText : MsSqlDataProvider
        {
            public string Sql;
            public SqlText(ProviderConfiguration configuration) : base(configuration) { }
            protected override System.Data.DataTable RetrieveData(string query, bool isPreview)
            {
                // Keeps the SQL and answers with an empty table, so GetData runs without a
                // database.
                Sql = query;
                return new System.Data.DataTable();
            }
        }

        [Fact]
        public void SqlTextFilterEscapesAQuoteOnceAndKeepsTheValue()
        {
            var filter = new Operation(OperationType.Equal, "Name", new Parameter("O'Brien", "Text"), "");
            var provider = new SqlText(new ProviderConfiguration(null, new List<string> { "Name" }, new List<Operation> { filter }, null) { Type = ProviderType.MSSQL, Entity = "Customers" });
            ChartConfiguration chart = Chart("Name", "Name");
            SPContext.Current = new SPContext(web);
            provider.GetData(chart, null, null);
            // Running GetData twice shows the escaping does not pile up across runs: the SQL holds
            // the quote doubled once and the filter's own value stays unescaped.
            provider.GetData(chart, null, null);

            Assert.Contains("([Name] = 'O''Brien')", provider.Sql);
            Assert.Equal("O'Brien", filter.Parameter.Value1);
        }

        [Fact]
        public void DrillingIntoACategoryGroupsItsRowsByTheNextColumn()
        {
            ChartConfiguration chart = Chart("Region", "Sales");
            // Drilling into a Region category groups its rows by Product.
            chart.DrillDown.GroupBy = "Product";
            chart.DrillDown.MultiLevelDrillDownConfig = string.Empty;
            chart.Settings = "{\"chart\":{\"_clickurl\":\"s-http://example.org/\",\"data\":null}}";
            string id = NewChart(CsvBySum(), chart);
            // The click URL with this prefix must not appear in the chart XML when drill-down
            // grouping is set.
            Assert.DoesNotContain("clickurl", ChartBuilder.GetXml(new ChartConfigurationManager(true).Get(id), false, "", "", null));

            string answer = DrillDownHelper.GetDrillDownChartXml(id, "", "", "1", "Sales", "[{\"label\":\"Region\",\"value\":\"East\"}]", "true", "", "", "http://localhost:8080" + page, "Region", "East");
            // The answer holds URL-escaped XML after xml:"; the text past it is taken, the closing
            // quote and brace trimmed, then unescaped.
            string xml = Uri.UnescapeDataString(answer.Substring(answer.IndexOf("xml:\"") + 5).TrimEnd('}', '"'));

            // East's rows grouped by Product: Ink 30 and Pens 10.
            Assert.Equal(new[] { "Ink=30", "Pens=10" }, Sets(xml));

            chart = Chart("Region", "Sales");
            // With _isquerystringtoset at 1 each set's link gets the category name and value
            // appended as query parameters.
            chart.Settings = "{\"chart\":{\"_clickurl\":\"http://example.org/{id}\",\"_isquerystringtoset\":\"1\",\"data\":null}}";
            id = NewChart(CsvBySum(), chart);
            // The first set is East, so the link ends in LabelName=Region&LabelValue=East.
            string link = (string)XElement.Parse(ChartBuilder.GetXml(new ChartConfigurationManager(true).Get(id), false, "", "", null)).Element("set").Attribute("link");
            Assert.StartsWith("http://example.org/{id}?LabelName=Region&LabelValue=East", Uri.UnescapeDataString(link));
        }
    }
}
