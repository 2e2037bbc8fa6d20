/*
 * Checks each kind of data source: CSV, Excel, SharePoint list, connected list view web part,
 * ODBC, in-memory table and BDC entity. Each test builds a configuration with one or more static
 * filters, gets a source from DataSourceFactory (the table test builds DataTableSource directly)
 * and reads its rows with GetData(null). Every test draws on the six rows in Sales, written out as
 * CSV text, a workbook, list items, database rows or a DataTable, so each expected amount can be
 * worked by hand from that array. Amounts sorts the returned values, so no assertion depends on
 * the order a source yields rows. Web sets the current SPContext, so tests that read from the site
 * call it first.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Odbc;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.UI.WebControls.WebParts;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.BusinessData.MetadataModel;
using Microsoft.SharePoint.BusinessData.SharedService;
using Microsoft.SharePoint.WebPartPages;
using OfficeOpenXml;
using Weltetia.Data.Sources;
using Weltetia.Data.Sources.Base;
using Weltetia.Data.Sources.Configuration;
using Weltetia.Data.Sources.Operations;
using Xunit;

namespace Weltetia.Tests.DataSources
{
    /// <summary>Each source through DataSourceFactory (as its callers use it) on sales rows the test makes.</summary>
    public class DataSourceTests
    {
        /// <summary>
        /// Region, amount and order date per row. North appears twice (120.5, 200), South twice
        /// (80, 150), East (45.25) and West (99.99) once. OperationTests reads these rows through
        /// using static, so changing a value changes expected results there too.
        /// </summary>
        internal static readonly object[][] Sales =
        {
            new object[] { "North", 120.5, new DateTime(2026, 1, 15) },
            new object[] { "South", 80.0, new DateTime(2026, 2, 3) },
            new object[] { "North", 200.0, new DateTime(2026, 2, 20) },
            new object[] { "East", 45.25, new DateTime(2026, 3, 11) },
            new object[] { "South", 150.0, new DateTime(2026, 4, 2) },
            new object[] { "West", 99.99, new DateTime(2026, 4, 28) }
        };

        /// <summary>
        /// Header line plus one line per row, with no trailing newline. Amounts are written with
        /// InvariantCulture, so 120.5 never becomes 120,5 under a comma-decimal culture. Dates use
        /// a year-month-day pattern, so the text reads the same on any machine.
        /// </summary>
        internal static readonly string Csv = "Region,Amount,OrderDate\n" + string.Join("\n", Sales.Select(r => string.Format("{0},{1},{2:yyyy-MM-dd}", r[0], ((double)r[1]).ToString(System.Globalization.CultureInfo.InvariantCulture), r[2])));

        /// <summary>
        /// Opens the site's root web and makes it SPContext.Current, so code reading the current
        /// context sees this web. The site object is not disposed.
        /// </summary>
        internal static SPWeb Web()
        {
            SPWeb web = new SPSite("http://localhost:8080/").RootWeb;
            SPContext.Current = new SPContext(web);
            return web;
        }

        /// <summary>
        /// A new Guid string as the second argument makes every configuration distinct. The filters
        /// are copied into a new list, so passing none gives an empty list rather than null, and
        /// SelectedFields also starts as an empty list.
        /// </summary>
        internal static DataSourceConfiguration Config(DataSourceType type, params FilterOperation[] filters)
        {
            return new DataSourceConfiguration(type, Guid.NewGuid().ToString()) { FilterOperations = filters.ToList(), SelectedFields = new List<string>() };
        }

        /// <summary>
        /// Every filter built here is static and joined with AND, so all of them must hold for a
        /// row to pass. valueType is passed through as given; the tests use both .NET type names
        /// such as System.Double and field type names such as Number.
        /// </summary>
        internal static FilterOperation Filter(string column, FilterOperationType operation, string value, string valueType)
        {
            return new FilterOperation(column, operation, LogicalType.AND, FilterType.Static, value, valueType);
        }

        internal static List<double> Amounts(DataTable table)
        {
            return table.AsEnumerable().Select(r => Convert.ToDouble(r["Amount"])).OrderBy(a => a).ToList();
        }

        /// <summary>
        /// The factory chooses the source class from the configuration's type.
        /// </summary>
        private static List<double> Get(DataSourceConfiguration configuration)
        {
            return Amounts(DataSourceFactory.GetDataSource(configuration).GetData(null));
        }

        [Fact]
        public void CsvInlineLocalFileAndUrl()
        {
            SPWeb web = Web();
            // The same text goes to a temp file and to a new document library, so all three
            // locations below parse identical data.
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".csv");
            File.WriteAllText(path, Csv);
            // A fresh name per run keeps the library from clashing with lists left by other tests
            // in the same farm.
            SPList library = web.Lists[web.Lists.Add("Csv" + Guid.NewGuid().ToString("N"), string.Empty, SPListTemplateType.DocumentLibrary)];
            SPFile file = library.RootFolder.Files.Add("sales.csv", Encoding.UTF8.GetBytes(Csv));
            // Inline text, a local file path and a full library URL are each read. The last two
            // both use HostedOnWeb, so that location type is expected to accept a file system path
            // as well as a web address.
            foreach (CSVDataSourceConfiguration csv in new[]
            {
                new CSVDataSourceConfiguration { FileLocationType = CsvFileLocationType.StaticCsvData, InlineData = Csv },
                new CSVDataSourceConfiguration { FileLocationType = CsvFileLocationType.HostedOnWeb, FilePath = path },
                new CSVDataSourceConfiguration { FileLocationType = CsvFileLocationType.HostedOnWeb, FilePath = web.Url + "/" + file.Url }
            })
            {
                DataSourceConfiguration configuration = Config(DataSourceType.CSV, Filter("Amount", FilterOperationType.Greater, "100", "System.Double"));
                configuration.CsvConfiguration = csv;
                // Amount > 100 keeps 120.5, 200 and 150, which sort to 120.5, 150, 200.
                Assert.Equal(new List<double> { 120.5, 150, 200 }, Get(configuration));
            }
        }

        [Fact]
        public void ExcelByPathAndFromLibraryBySheetRangeAndNamedRange()
        {
            SPWeb web = Web();
            byte[] workbook;
            using (ExcelPackage package = new ExcelPackage())
            {
                ExcelWorksheet sheet = package.Workbook.Worksheets.Add("Sales");
                // The header starts at B2, leaving column A and row 1 empty.
                sheet.Cells["B2:D2"].Value = new object[,] { { "Region", "Amount", "OrderDate" } };
                // Row index 0 lands in sheet row 3, so the six rows fill B3:D8. SalesRange, B2:D8,
                // covers those rows plus the header.
                for (int row = 0; row < Sales.Length; row++)
                    sheet.Cells[3 + row, 2, 3 + row, 4].Value = new object[,] { { Sales[row][0], Sales[row][1], Sales[row][2] } };
                package.Workbook.Names.Add("SalesRange", sheet.Cells["B2:D8"]);
                // The bytes are taken inside the using block, before the package is disposed.
                workbook = package.GetAsByteArray();
            }
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xlsx");
            File.WriteAllBytes(path, workbook);
            SPList library = web.Lists[web.Lists.Add("Xlsx" + Guid.NewGuid().ToString("N"), string.Empty, SPListTemplateType.DocumentLibrary)];
            SPFile file = library.RootFolder.Files.Add("sales.xlsx", workbook);
            // One read opens the temp file by path and takes the Sales sheet from A1 on, and the
            // empty leading row and column must still yield the header. The other opens the
            // library copy by server-relative URL and reads only the named range.
            foreach (ExcelDataSourceConfiguration excel in new[]
            {
                new ExcelDataSourceConfiguration { LocationType = ExcelFileLocationType.Network, FilePath = path, ExcelRangeType = ExcelRangeSelectionType.WorkSheet, SheetName = "Sales", SheetRange = "A1:*" },
                new ExcelDataSourceConfiguration { LocationType = ExcelFileLocationType.CurrentSite, FilePath = file.ServerRelativeUrl, ExcelRangeType = ExcelRangeSelectionType.NamedRange, NamedRange = "SalesRange" }
            })
            {
                DataSourceConfiguration configuration = Config(DataSourceType.Excel, Filter("Region", FilterOperationType.Equal, "north", "System.String"));
                configuration.ExcelConfiguration = excel;
                // The lowercase north must still match both North rows, 120.5 and 200, so the
                // expected comparison ignores case.
                Assert.Equal(new List<double> { 120.5, 200 }, Get(configuration));
            }
        }

        /// <summary>
        /// Builds a uniquely named custom list with Choice, Number and DateTime columns and one
        /// item per sales row. Title is the region followed by " order", which the BeginsWith
        /// filter in SharePointListFiltersAsCaml depends on.
        /// </summary>
        private static SPList SalesList(SPWeb web)
        {
            SPList list = web.Lists[web.Lists.Add("Sales" + Guid.NewGuid().ToString("N"), string.Empty, SPListTemplateType.GenericList)];
            list.Fields.Add("Region", SPFieldType.Choice, false);
            list.Fields.Add("Amount", SPFieldType.Number, false);
            list.Fields.Add("OrderDate", SPFieldType.DateTime, false);
            foreach (object[] sale in Sales)
            {
                SPListItem item = list.Items.Add();
                item["Title"] = sale[0] + " order";
                item["Region"] = sale[0];
                item["Amount"] = sale[1];
                item["OrderDate"] = sale[2];
                // Each item is saved on its own; values set without Update are not stored.
                item.Update();
            }
            return list;
        }

        [Fact]
        public void SharePointListFiltersAsCaml()
        {
            SPList list = SalesList(Web());
            // All three filters must hold. Amount at least 80 drops only East at 45.25. Less on
            // OrderDate drops West and also South at 150, whose date equals the filter value.
            // BeginsWith S on Title then drops North, leaving South at 80.
            DataSourceConfiguration configuration = Config(DataSourceType.SPList,
                Filter("Amount", FilterOperationType.GreaterEqual, "80", "Number"),
                Filter("OrderDate", FilterOperationType.Less, "04/02/2026", "System.DateTime"),
                Filter("Title", FilterOperationType.BeginsWith, "S", "Text"));
            // Only Region and Amount are requested, yet the assertion below also expects ID among
            // the columns.
            configuration.SelectedFields = new List<string> { "Region", "Amount" };
            configuration.SPListConfiguration = new SPListDataSourceConfiguration { ListId = list.ID.ToString(), ListLocation = SPListLocation.CurrentSite };
            DataTable table = DataSourceFactory.GetDataSource(configuration).GetData(null);
            Assert.Equal(new List<double> { 80 }, Amounts(table));
            // OrderBy is stable, so moving ID to the front keeps the other columns in the order
            // the source returned them, which must be Region, then Amount.
            Assert.Equal(new[] { "ID", "Region", "Amount" }, table.Columns.Cast<DataColumn>().Select(c => c.ColumnName).OrderBy(n => n == "ID" ? 0 : 1).ToArray());

            // Grouping by a column the list lacks must make GetData throw. ThrowsAny leaves the
            // exception type open.
            configuration.GroupOperation = new GroupByOperations { GroupByColumns = { new GroupColumn("Missing") }, GroupValues = { new GroupByValue("Amount", "Amount", GroupByFunctions.Sum) } };
            Assert.ThrowsAny<Exception>(() => DataSourceFactory.GetDataSource(configuration).GetData(null));
        }

        [Fact]
        public void ConnectedListViewWebPartRowsOfItsView()
        {
            SPWeb web = Web();
            SPList list = SalesList(web);
            string page = "SitePages/Sales" + Guid.NewGuid().ToString("N") + ".aspx";
            using (SPLimitedWebPartManager manager = web.GetLimitedWebPartManager(page, PersonalizationScope.Shared))
            {
                // ListName takes the list Guid in braces format. The view keeps North rows, shows
                // Region and Amount, and has RowLimit 1.
                manager.AddWebPart(new XsltListViewWebPart
                {
                    ID = "salesView",
                    ListName = list.ID.ToString("B"),
                    XmlDefinition = "<View><Query><Where><Eq><FieldRef Name=\"Region\" /><Value Type=\"Text\">North</Value></Eq></Where></Query>"
                        + "<ViewFields><FieldRef Name=\"Region\" /><FieldRef Name=\"Amount\" /></ViewFields><RowLimit>1</RowLimit></View>"
                }, "Main", 0);
            }
            DataSourceConfiguration configuration = Config(DataSourceType.ConnectedWebPart, Filter("Amount", FilterOperationType.Greater, "100", "System.Double"));
            configuration.ConnectableWebPartConfiguration = new ConnectableWebPartConfiguration { WebPartURL = web.Url + "/" + page, WebPartID = "salesView" };
            // Both North rows, 120.5 and 200, are expected despite RowLimit 1. So the rows follow
            // the view's query but not its row limit, and Amount > 100 drops neither.
            Assert.Equal(new List<double> { 120.5, 200 }, Get(configuration));
        }

        [Fact]
        public void OdbcReadsASqliteDatabaseThroughUnixOdbc()
        {
            // A new database file in the temp folder per run. The SQLite3 driver must be
            // registered with the ODBC driver manager for this to open.
            string connectionString = "Driver=SQLite3;Database=" + Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".db");
            using (OdbcConnection connection = new OdbcConnection(connectionString))
            {
                connection.Open();
                new OdbcCommand("CREATE TABLE sales (Region TEXT, Amount REAL, OrderDate TEXT)", connection).ExecuteNonQuery();
                foreach (object[] sale in Sales)
                {
                    // ODBC placeholders are positional, so the parameter names are not used and
                    // the three AddWithValue calls must stay in column order.
                    OdbcCommand insert = new OdbcCommand("INSERT INTO sales VALUES (?, ?, ?)", connection);
                    insert.Parameters.AddWithValue("region", sale[0]);
                    insert.Parameters.AddWithValue("amount", sale[1]);
                    // Dates go in as year-month-day text to match the TEXT column.
                    insert.Parameters.AddWithValue("date", ((DateTime)sale[2]).ToString("yyyy-MM-dd"));
                    insert.ExecuteNonQuery();
                }
            }
            DataSourceConfiguration configuration = Config(DataSourceType.ODBC, Filter("Region", FilterOperationType.NotEqual, "North", "System.String"));
            // The source runs this query itself. NotEqual North then leaves 80, 45.25, 150 and
            // 99.99, sorted 45.25, 80, 99.99, 150.
            configuration.ODBCConfiguration = new ODBCDataSourceConfiguration(connectionString, "SELECT Region, Amount, OrderDate FROM sales");
            Assert.Equal(new List<double> { 45.25, 80, 99.99, 150 }, Get(configuration));
        }

        [Fact]
        public void DataTableSourceFiltersTheTableInHand()
        {
            DataSourceConfiguration configuration = Config(DataSourceType.TableData, Filter("Region", FilterOperationType.Contains, "TH", "System.String"));
            // TH must match the th in North and South, so the expected Contains ignores case. East
            // and West have no th, leaving 80, 120.5, 150, 200.
            Assert.Equal(new List<double> { 80, 120.5, 150, 200 }, Amounts(new DataTableSource(configuration, SalesTable()).GetData(null)));
        }

        [Fact]
        public void BdcEntityRowsFromTheCatalog()
        {
            // Called only for its effect of setting SPContext.Current before the service context
            // is read.
            Web();
            DatabaseBackedMetadataCatalog catalog = SPFarm.Local.Services.GetValue<BdcService>().GetDatabaseBackedMetadataCatalog(SPServiceContext.Current);
            catalog.AddEntity("SalesSystem", "Weltetia.Tests", "Sale", SalesTable());
            DataSourceConfiguration configuration = Config(DataSourceType.BDC, Filter("Amount", FilterOperationType.Less, "100", "System.Double"));
            // Entity carries the namespace and the entity name separated by a newline, matching
            // the two arguments given to AddEntity.
            configuration.BdcConfiguration = new BdcDataSourceConfiguration { ExternalSystem = "SalesSystem", Entity = "Weltetia.Tests\nSale" };
            // Amount < 100 keeps 80, 45.25 and 99.99.
            Assert.Equal(new List<double> { 45.25, 80, 99.99 }, Get(configuration));
        }

        /// <summary>
        /// Each call returns a new typed table, with string, double and DateTime columns, so a
        /// source that changes its table cannot affect another read.
        /// </summary>
        internal static DataTable SalesTable()
        {
            DataTable table = new DataTable();
            table.Columns.Add("Region", typeof(string));
            table.Columns.Add("Amount", typeof(double));
            table.Columns.Add("OrderDate", typeof(DateTime));
            foreach (object[] sale in Sales)
                table.Rows.Add(sale);
            return table;
        }
    }
}
