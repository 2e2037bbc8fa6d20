/*
 * Sets up the current web and request, two configuration lists and a farm feature definition at
 * version 2.1, then creates the log list and logs one exception. The newest list item must carry
 * the message, the method name and the feature's version. The request is cleared in finally, so
 * later tests, which share the farm, start without it.
 */
using System;
using System.IO;
using System.Linq;
using System.Web;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Weltetia.Charts.Logs;
using Xunit;

namespace Weltetia.Tests.Logs
{
    public class LogManagerTests
    {
        [Fact]
        public void LogExceptionWritesAnItemToTheErrorLogList()
        {
            SPWeb web = new SPSite("http://localhost:8080/").RootWeb;
            SPContext.Current = new SPContext(web);
            HttpContext.Current = new HttpContext(new HttpRequest("default.aspx", "http://localhost:8080/default.aspx", ""), new HttpResponse(TextWriter.Null));
            // Each list is added only when missing, since the farm keeps lists from earlier tests.
            foreach (string title in new[] { "WeltetiaCharts_ChartConfiguration", "WeltetiaCharts_ProviderConfiguration" })
            {
                if (web.Lists.TryGetList(title) == null)
                    web.Lists.Add(title, string.Empty, SPListTemplateType.GenericList);
            }
            if (SPFarm.Local.FeatureDefinitions["WeltetiaChartsWP"] == null)
                SPFarm.Local.FeatureDefinitions.Add(new SPFeatureDefinition(Guid.NewGuid(), "WeltetiaChartsWP", new Version(2, 1), SPFeatureScope.Farm, null));
            LogManager.CreateList(web);

            try
            {
                LogManager.LogException(new InvalidOperationException("chart failed"), "Chart", string.Empty, "Render");
            }
            finally
            {
                // Configuration is read from the web application's while a request is current.
                HttpContext.Current = null;
            }

            // Other tests may have logged before this one, so the newest item is the one checked.
            SPListItem entry = web.Lists[LogManager.LogListTitle].Items.Cast<SPListItem>().Last();
            Assert.Equal("chart failed", entry[LogListNames.LogList.Exception]);
            Assert.Equal("Render", entry[LogListNames.LogList.MethodOnException]);
            Assert.Equal("2.1", entry[LogListNames.LogList.ProductVersion]);
        }
    }
}
