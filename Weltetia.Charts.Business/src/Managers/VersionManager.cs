/*
 * Lists the data source kinds a chart can draw from, each as an English display name paired with a
 * ProviderType value.
 */
using System.Collections.Generic;
using Weltetia.Charts.Business.Managers.Base;
using Weltetia.Charts.DAL.Providers;
using System.Security.Cryptography;
using Weltetia.Common.Utils;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.BusinessData.Infrastructure.SecureStore;
using Weltetia.Licensing;

namespace Weltetia.Charts.Business.Managers
{
    public class VersionManager : IVersionManager
    {
        /// <summary>
        /// Builds a new list of eight entries in fixed order on every call, so a caller may change
        /// the list it receives without affecting later calls.
        /// </summary>
        public IList<ProviderTypeResponse> GetAvailableProviders()
        {
            return new List<ProviderTypeResponse>
                       {
                           new ProviderTypeResponse("SharePoint List", ProviderType.List),
                           new ProviderTypeResponse("Microsoft SQL Server Database", ProviderType.MSSQL),
                           new ProviderTypeResponse("Oracle Database", ProviderType.Oracle),
                           new ProviderTypeResponse("CSV File", ProviderType.CSV),
                           new ProviderTypeResponse("Business Data Connectivity", ProviderType.BDC),
                           new ProviderTypeResponse("Microsoft Office Excel File", ProviderType.Excel),
                           new ProviderTypeResponse("Web Parts in Current Page", ProviderType.ConnectedWebPart),
                           new ProviderTypeResponse("ODBC Data Source", ProviderType.ODBC)
                       };
        }
    }
}
