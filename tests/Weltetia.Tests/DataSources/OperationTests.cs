/*
 * Runs the operations a source applies after reading over a fresh in-memory sales table through
 * DataTableSource: grouping with each aggregate, grouping by month and quarter, sort followed by
 * top by count or percent, and In filters. It also checks that CSV text with an over-long row is
 * refused. The rows, the CSV text and the Config helper come from DataSourceTests, so every
 * expected number here is worked from its Sales array.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Weltetia.Data.Sources;
using Weltetia.Data.Sources.Base;
using Weltetia.Data.Sources.Configuration;
using Weltetia.Data.Sources.Operations;
using Xunit;
using static Weltetia.Tests.DataSources.DataSourceTests;

namespace Weltetia.Tests.DataSources
{
    /// <summary>The operations a source applies after reading: group by, sort, top, In filters; and a bad CSV.</summary>
    public class OperationTests
    {
        /// <summary>
        /// Every call wraps a new copy of the table, so nothing from one read carries into the
        /// next.
        /// </summary>
        private static DataTable Get(DataSourceConfiguration configuration)
        {
            return new DataTableSource(configuration, SalesTable()).GetData(null);
        }

        /// <summary>
        /// One group column and one aggregate over Amount, written back under the name Amount, so
        /// Groups reads the result the same way for every function.
        /// </summary>
        private static DataSourceConfiguration GroupBy(GroupColumn column, GroupByFunctions function)
        {
            DataSourceConfiguration configuration = Config(DataSourceType.TableData);
            configuration.GroupOperation = new GroupByOperations
            {
                GroupByColumns = new List<GroupColumn> { column },
                GroupValues = new List<GroupByValue> { new GroupByValue("Amount", "Amount", function) }
            };
            return configuration;
        }

        private static Dictionary<string, double> Groups(DataTable table, string column)
        {
            // ToDictionary throws on a repeated key, so this also checks that each group comes
            // back as a single row.
            return table.AsEnumerable().ToDictionary(r => r[column].ToString(), r => Convert.ToDouble(r["Amount"]));
        }

        [Fact]
        public void GroupByWithEachAggregate()
        {
            // North holds 120.5 and 200: sum 320.5, average 160.25, count 2, max 200, min 120.5.
            Dictionary<GroupByFunctions, double> north = new Dictionary<GroupByFunctions, double>
            {
                { GroupByFunctions.Sum, 320.5 }, { GroupByFunctions.Average, 160.25 }, { GroupByFunctions.Count, 2 },
                { GroupByFunctions.Max, 200 }, { GroupByFunctions.Min, 120.5 }
            };
            foreach (KeyValuePair<GroupByFunctions, double> aggregate in north)
            {
                Dictionary<string, double> groups = Groups(Get(GroupBy(new GroupColumn("Region"), aggregate.Key)), "Region");
                // Four groups, one per region, whatever the aggregate.
                Assert.Equal(4, groups.Count);
                Assert.Equal(aggregate.Value, groups["North"]);
            }
        }

        [Fact]
        public void GroupByDateParts()
        {
            // Month keys are the short month name, an apostrophe and the year. The counts per
            // month are 1, 2, 1, 2.
            Assert.Equal(new Dictionary<string, double> { { "Jan'2026", 1 }, { "Feb'2026", 2 }, { "Mar'2026", 1 }, { "Apr'2026", 2 } },
                Groups(Get(GroupBy(new GroupColumn("OrderDate", GroupDatesPart.Month), GroupByFunctions.Count)), "OrderDate"));
            // First quarter sums 120.5 + 80 + 200 + 45.25 = 445.75; second sums 150 + 99.99 =
            // 249.99.
            Assert.Equal(new Dictionary<string, double> { { "Q1'2026", 445.75 }, { "Q2'2026", 249.99 } },
                Groups(Get(GroupBy(new GroupColumn("OrderDate", GroupDatesPart.Quarter), GroupByFunctions.Sum)), "OrderDate"));
        }

        [Fact]
        public void SortThenTopByCountAndByPercent()
        {
            DataSourceConfiguration configuration = Config(DataSourceType.TableData);
            // The same configuration is reused, so each later read keeps this sort and adds a top
            // operation to it.
            configuration.SortOperations = new List<SortOperation> { new SortOperation("Amount", SortOrder.Descending) };
            Func<DataTable, double[]> amounts = table => table.AsEnumerable().Select(r => (double)r["Amount"]).ToArray();
            Assert.Equal(new[] { 200, 150, 120.5, 99.99, 80, 45.25 }, amounts(Get(configuration)));
            configuration.TopOperation = new TopValueOperation { TopFormat = TopValueFormat.Records, TopValue = 2 };
            Assert.Equal(new[] { 200.0, 150 }, amounts(Get(configuration)));
            // 50 percent of six rows is three, keeping 200, 150 and 120.5. A share that does not
            // divide evenly is not checked.
            configuration.TopOperation = new TopValueOperation { TopFormat = TopValueFormat.Percentage, TopValue = 50 };
            Assert.Equal(new[] { 200, 150, 120.5 }, amounts(Get(configuration)));
        }

        [Fact]
        public void InFilterKeepsTheListedValues()
        {
            // The In value is a list of strings rather than one string.
            DataSourceConfiguration configuration = Config(DataSourceType.TableData,
                new FilterOperation("Region", FilterOperationType.IN, LogicalType.AND, FilterType.Static, new List<string> { "East", "West" }, "System.String"));
            Assert.Equal(new List<double> { 45.25, 99.99 }, Amounts(Get(configuration)));
            // A new list replaces the region filter rather than adding to it.
            configuration.FilterOperations = new List<FilterOperation> {
                new FilterOperation("Amount", FilterOperationType.IN, LogicalType.AND, FilterType.Static, new List<string> { "80", "200" }, "System.Double") };
            // With System.Double, the strings 80 and 200 are matched as numbers.
            Assert.Equal(new List<double> { 80, 200 }, Amounts(Get(configuration)));
        }

        [Fact]
        public void CsvRowWithMoreFieldsThanTheHeaderIsRefused()
        {
            DataSourceConfiguration configuration = Config(DataSourceType.CSV);
            // Appending ",extra" to the last line gives that row four fields against a three-field
            // header.
            configuration.CsvConfiguration = new CSVDataSourceConfiguration { FileLocationType = CsvFileLocationType.StaticCsvData, InlineData = Csv + ",extra" };
            // Throws demands exactly this exception type, not a subclass.
            Assert.Throws<WeltetiaDataSourceException>(() => DataSourceFactory.GetDataSource(configuration).GetData(null));
        }
    }
}
