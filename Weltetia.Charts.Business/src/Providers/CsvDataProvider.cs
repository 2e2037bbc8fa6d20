/*
 * Loads chart data from CSV text and caches the parsed table in CsvCachedData for later calls. The
 * text comes from a download of the configured connection address or, failing that, from the
 * configured query text itself. GetColumns and Connect both go through RetrieveData, so whichever
 * runs first triggers the download and the parse. DownloadFile first treats the address as a
 * SharePoint site and reads the file under a user token. Otherwise it uses a web request inside
 * Impersonator.RevertToAppPool, and for non-HTTP requests that fail it falls back to reading the
 * path from disk under impersonated credentials. Known parse, size and login exceptions become
 * WeltetiaChartsException with localized messages.
 */
using Weltetia.Charts.Business.Helpers;
using Weltetia.Charts.Business.ProviderResponse;
using Weltetia.Charts.DAL.Charts;
using Weltetia.Charts.DAL.Providers;
using Microsoft.SharePoint;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using Weltetia.Charts.Business.Providers.Base;
using Weltetia.Charts.DAL;
using Impersonator = Weltetia.Data.Sources.Components.Impersonator;
using LogonType = Weltetia.Data.Sources.Components.LogonType;
using LogonProvider = Weltetia.Data.Sources.Components.LogonProvider;
using LargeFileSizeException = Weltetia.Data.Sources.WeltetiaLargeFileSizeException;
using InvalidLoginPasswordException = Weltetia.Data.Sources.WeltetiaInvalidLoginPasswordException;
using Weltetia.Data.Sources;

namespace Weltetia.Charts.Business.Providers
{
    public class CsvDataProvider : DataTableBasedDataProvider
    {
        /// <summary>
        /// Null means not yet loaded; RetrieveData fills it once, so later changes to Connection or
        /// Query are not seen unless this is set back to null.
        /// </summary>
        public DataTable CsvCachedData { get; set; }

        public CsvDataProvider(ProviderConfiguration configuration) : base(configuration)
        {
            CsvCachedData = null;
        } 

        public override IList<DataColumnDefinition> GetColumns()
        {
           // Reading the columns goes through the cached table, so the first call can trigger a
           // full download and parse.
           return ConvertDataColumnToDataColumnDefenition(RetrieveData().Columns);
        }

        public override InfoResponse Connect(params object[] values)
        {
            // Either a connection address or inline query text is enough; a failure inside
            // RetrieveData escapes as an exception rather than as a false InfoResponse.
            if (!string.IsNullOrEmpty(Configuration.Connection) || !string.IsNullOrEmpty(Configuration.Query))
                RetrieveData();
            else 
                return new InfoResponse(false, ChartsLocalizationHelper.Settings.GetLocalizedCommonString("WP_Charts_NoCSVInfoResponse"));
            
            return new InfoResponse(true, ChartsLocalizationHelper.Settings.GetLocalizedCommonString("WP_Charts_DataSuccessfullyParsedInfoResponse"));
        }

        public override IList<EntityView> GetViews()
        {
            return null;
        }

        public override void SetView(string viewId)
        {
        }

        public DataTable GetDataWithDynamicFilter(DataTable dt)
        {
            ProviderType savedValue = Configuration.Type;
            // The configured type is set to CSV only while the filter expression is built and
            // parameterized, and the saved type is put back before rows are selected.
            Configuration.Type = ProviderType.CSV;

            var query = BuildDynamicFilterQuery();
            query = (String)ApplyParameters(query);

            Configuration.Type = savedValue;
            // The built string goes to DataTable.Select, so it must be a valid DataTable filter
            // expression; the matching rows are handed to CopyRowsOrEmpty together with the source
            // table.
            return dt.Select(query).CopyRowsOrEmpty(dt);
        }

        protected override DataTable RetrieveData()
        {
            try
            {
                if (CsvCachedData == null)
                {
                    string csvDataFromConnection=null;

                    // Connection wins over Query when both are set; when neither is set, a null
                    // text is passed on to CreateDataTable.
                    if (!string.IsNullOrEmpty(Configuration.Connection))
                    {
                        csvDataFromConnection = DownloadFile(Configuration.Connection, Configuration.Login, Configuration.Password);
                    }
                    else if (Configuration.Query!=null)
                    {
                        csvDataFromConnection = Configuration.Query;                        
                    }
                    CsvCachedData = DataTableHelper.CreateDataTable(csvDataFromConnection, Configuration);
                }
                
                // Only the four exception types caught below are translated; anything else, such
                // as a WebException from DownloadFile, reaches the caller unchanged.
                return CsvCachedData;
            }
            catch (InvalidFileExtension) { throw new WeltetiaChartsException(ChartsLocalizationHelper.Settings.GetLocalizedCommonString("Exception_ProvideValidURL")); }
            catch (LargeFileSizeException) { throw new WeltetiaChartsException(string.Format(ChartsLocalizationHelper.Settings.GetLocalizedCommonString("Exception_cantParseFileLargerThan"))); }
            catch (InvalidLoginPasswordException) { throw new WeltetiaChartsException(string.Format(ChartsLocalizationHelper.Settings.GetLocalizedCommonString("Exception_IncorrectLoginCred"))); }
            catch (DuplicateNameException) { throw new WeltetiaChartsException(ChartsLocalizationHelper.Settings.GetLocalizedCommonString("Exception_CSVcantbeParsed")); }
        }


        protected override DataTable ApplyGroupBy(DataTable sourceTable, ChartConfiguration ChartConfiguration)
        {
            return DataTableHelper.ApplyGroupBy(sourceTable, this.Configuration.GroupBy, ChartConfiguration);
        }

        #region Private methods
        /// <summary>
        /// Returns the whole file as one string. SharePoint addresses are read under a user token,
        /// and other addresses are read with WebRequest or, as a fallback, from disk.
        /// </summary>
        private string DownloadFile(string requestUrl, string login, string password)
        {
            var responseString = "";

            try
            {
                WebRequest Request = null;
                if (IsSharePointSite(requestUrl))
                {
                    // The elevated block opens the site to check permissions and resolve the user.
                    // A second SPSite opened with that user's token then reads the file with the
                    // user's own rights rather than elevated ones.
                    SPSecurity.RunWithElevatedPrivileges(delegate()
                    {
                        using (SPSite site = new SPSite(requestUrl))
                        using (SPWeb web = site.OpenWeb())
                        {
                            SPUserToken usertoken = null;
                            if (!string.IsNullOrEmpty(login) && !string.IsNullOrEmpty(password))
                            {
                                // A network logon refuses a wrong password before the login's token is taken.
                                string[] loginTokens = login.Split('\\');
                                new Impersonator(loginTokens.Last(), loginTokens.Length > 1 ? loginTokens[0] : null, password, LogonType.LOGON32_LOGON_NETWORK, LogonProvider.LOGON32_PROVIDER_DEFAULT).Dispose();
                                // GetUserToken throws when this login lacks Open permission on the
                                // web.
                                usertoken = GetUserToken(site, web, login);
                            }
                            else { usertoken = GetUserToken(site, web, SPContext.Current.Web.CurrentUser.ToString()); }

                            using (SPSite elevatedSite = new SPSite(requestUrl, usertoken))
                            using (SPWeb elevatedWeb = elevatedSite.OpenWeb())
                            {
                                // GetFileAsString takes the full address. The return only leaves
                                // the delegate, and the captured responseString carries the text
                                // out to the method's return.
                                responseString = elevatedWeb.GetFileAsString(requestUrl);
                                return;
                            }
                        }
                    }
                    );
                    return responseString;
                }
                else
                {
                    // Domain and user are filled only when a backslash is present. For example,
                    // "CORP\ann" gives "CORP" and "ann", while "ann" leaves both empty. These
                    // values are used only by the file fallback.
                    string[] userNameTokens = (login ?? string.Empty).Split('\\');
                    string userName = string.Empty;
                    string userDomain = string.Empty;
                    if (userNameTokens.Length > 1)
                    {
                        userDomain = userNameTokens[0];
                        userName = userNameTokens[1];
                    }
                    using (Impersonator.RevertToAppPool())
                    {
                        try
                        {
                            Request = WebRequest.Create(requestUrl);
                            if (!string.IsNullOrEmpty(login) && !string.IsNullOrEmpty(password))
                            {
                                // The full login string, domain part included, is passed as the
                                // user name of the credential.
                                Request.Credentials = new NetworkCredential(login, password);
                            }
                            using (var responseObj = Request.GetResponse())
                            {
                                // File requests are checked only for a null response, while HTTP
                                // requests must return exactly 200 OK, so a 204 also fails.
                                if (Request is FileWebRequest)
                                {
                                    if (responseObj == null) throw new WebException(ChartsLocalizationHelper.Settings.GetLocalizedCommonString("Exception_WebExceptionFilecantbeOpened"));
                                }                                
                                else if (Request is HttpWebRequest)
                                {
                                    var response = (HttpWebResponse)responseObj;
                                    if (HttpStatusCode.OK != response.StatusCode) throw new WebException(ChartsLocalizationHelper.Settings.GetLocalizedCommonString("Exception_WebExceptionFilecantbeDownloaded"));
                                }

                                using( Stream responseStream = responseObj.GetResponseStream())
                                using (StreamReader streamReader = new StreamReader(responseStream))
                                {
                                    responseString = streamReader.ReadToEnd();
                                 }
                                return responseString;

                            }
                        }
                        catch
                        {
                            // HTTP failures are rethrown unchanged. Any other failure, such as a
                            // file or share path, is retried by reading the address directly from
                            // disk, and errors there become WeltetiaChartsException with the
                            // original message.
                            if (Request is HttpWebRequest) throw;
                            try
                            {
                                // With LOGON32_LOGON_NEW_CREDENTIALS the supplied credentials
                                // apply only to outbound network access, while local access keeps
                                // the current identity.
                                using (new Impersonator(userName, userDomain, password, LogonType.LOGON32_LOGON_NEW_CREDENTIALS, LogonProvider.LOGON32_PROVIDER_WINNT50))
                                {
                                    responseString = File.ReadAllText(requestUrl);
                                }
                                return responseString;
                            }
                            catch (Exception e)
                            {
                                throw new WeltetiaChartsException(e.Message, e.InnerException);
                            }
                        }

                    }
                }
            }
            catch (WebException we)
            {
                // An unauthorized response is recognised by comparing the message with the
                // localized text, and becomes InvalidLoginPasswordException so that RetrieveData
                // reports incorrect credentials. Other web errors are rewrapped with the address
                // appended.
                if (we.Message == ChartsLocalizationHelper.Settings.GetLocalizedCommonString("WP_Chart_RemoteserverUnauthorized")) throw new InvalidLoginPasswordException();
                throw new WebException( string.Format("{0} Url: {1}",we.Message, requestUrl), we);
            }
        }

        private bool IsSharePointSite(string requestUrl)
        {
            // Any exception while opening the address as an SPSite counts as not SharePoint; a
            // site that opens counts as SharePoint.
            bool isSharePointSite = false;
            try
            {
                using (SPSite site = new SPSite(requestUrl))
                {
                    if (site != null)
                    {
                        isSharePointSite = true;
                    }
                    return isSharePointSite;
                }
            }
            catch (Exception)
            {
                return isSharePointSite;
            }
        }


        private SPUserToken GetUserToken(SPSite spsite, SPWeb spweb, string login)
        {
            // Open permission is checked on the given web. EnsureUser on the root web then adds
            // the login to the site collection if it is absent and yields its token.
            if (!spweb.DoesUserHavePermissions(login, SPBasePermissions.Open))
            {
                throw new WeltetiaChartsException(ChartsLocalizationHelper.Settings.GetLocalizedCommonString("WP_Chart_RemoteserverUnauthorized"));
            }
            return spsite.RootWeb.EnsureUser(login).UserToken;
        }       
        #endregion
    }
}
