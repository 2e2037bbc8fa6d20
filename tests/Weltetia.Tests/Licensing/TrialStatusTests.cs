/*
 * Checks that the local server's trial status follows the recorded installation time. An
 * installation now reads as on trial, and one 31 days back reads as expired. The second call
 * overwrites the first time, so the two steps must stay in this order.
 */
using System;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Weltetia.Common;
using Weltetia.Licensing;
using Weltetia.Licensing.Globals;
using Xunit;

namespace Weltetia.Tests.Licensing
{
    public class TrialStatusTests
    {
        [Fact]
        public void TrialRunsFromInstallationAndExpiresAfterThirtyDays()
        {
            string server = SPServer.Local.Id.ToString();

            LicensingHelper.SetInstallationTime(WeltetiaProductType.WeltetiaCharts, DateTime.Now, SPAdministrationWebApplication.Local);
            Assert.Equal(WeltetiaServerStatus.OnTrial, LicensingHelper.CheckServerStatus(server, WeltetiaProductType.WeltetiaCharts));

            LicensingHelper.SetInstallationTime(WeltetiaProductType.WeltetiaCharts, DateTime.Now.AddDays(-31), SPAdministrationWebApplication.Local);
            Assert.Equal(WeltetiaServerStatus.TrialExpired, LicensingHelper.CheckServerStatus(server, WeltetiaProductType.WeltetiaCharts));
        }
    }
}
