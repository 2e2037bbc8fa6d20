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
            Assert.Contains("These dashboard filters are not configured yet. <a href=\"#\" onclick=\"Weltetia_DashboardFilters_ShowWizardWindow('g_filters1', 'g_filters1_ctl00_dashboardFiltersPanel'", page);

            site.ExpireTrial();
            page = site.Get("default.aspx", "");

            Assert.DoesNotContain("Weltetia_DashboardFilters_ShowWizardWindow", page);
            Assert.Contains("onclick=\"CCSP.ShowTrialExpiredWindow(&#39;WP_Menu_DashboardFilters_Edit&#39;, 1);\">Edit Dashboard Filters", page);
        }
    }
}
