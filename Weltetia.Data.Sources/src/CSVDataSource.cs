/*
 * Loads CSV text, either by downloading it or from inline configuration, turns it into a DataTable
 * through DataTableHelper.CreateDataTable, and keeps that table for the life of the instance.
 * CsvCachedData drives the load, and RetrieveData, GetAllColumns and Connect all read through it,
 * so whichever of them runs first pays for the download. DownloadFile takes one of two routes.
 * SharePoint URLs are read through the object model under a user token. Every other URL goes
 * through WebRequest, and a non-HTTP request that fails falls back to File.ReadAllText under
 * impersonated credentials. Known loader failures come back out as WeltetiaDataSourceException
 * with a localized message.
 */
#region

using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using Microsoft.SharePoint;
using Weltetia.Data.Sources.Base;
using Weltetia.Data.Sources.Components;
using Weltetia.Data.Sources.Configuration;

#endregion

namespace Weltetia.Data.Sources
{
    /// <summary>
    ///
    /// </summary>
    public class CSVDataSource : DataTableBasedDataSource
    {
        #region Public Properties

        /// <summary>
        ///
        /// </summary>
        public DataTable CsvCachedData
        {
            get
            {
                // The catch clauses below map each listed loader exception to a
                // WeltetiaDataSourceException with a localized message and do not keep the
                // original as an inner exception. WeltetiaInvalidLoginPasswordException comes from
                // DownloadFile's WebException handler. Exceptions not listed, such as a rethrown
                // WebException with the URL appended or a WeltetiaDataSourceException from
                // DownloadFile, pass out unchanged.
                try
                {
                    // The cache is tested for null, so a load that throws, or a null result from
                    // CreateDataTable, is tried again on the next access instead of being
                    // remembered.
                    if (_csvCacheData == null)
                    {
                        string csvFileData = null;
                        // HostedOnWeb uses the configured path, user name and password. Any other
                        // location type uses InlineData, and when that is null csvFileData stays
                        // null and null is what reaches CreateDataTable.
                        if (Configuration.CsvConfiguration.FileLocationType == CsvFileLocationType.HostedOnWeb)
                        {
                            csvFileData = DownloadFile(Configuration.CsvConfiguration.FilePath, Configuration.CsvConfiguration.NetworkUserName, Configuration.CsvConfiguration.NetworkPassword);
                        }
                        else if (Configuration.CsvConfiguration.InlineData != null)
                        {
                            csvFileData = Configuration.CsvConfiguration.InlineData;
                        }
                        _csvCacheData = DataTableHelper.CreateDataTable(csvFileData, Configuration.CsvConfiguration);
                    }

                    return _csvCacheData;
                }
                catch (WeltetiaInvalidFileExtension)
                {
                    throw new WeltetiaDataSourceException(DataSourceLocalizationSettings.CommonStrings.GetLocalizedCommonString("Exception_ProvideValidURL"));
                }
                catch (WeltetiaLargeFileSizeException)
                {
                    throw new WeltetiaDataSourceException(DataSourceLocalizationSettings.CommonStrings.GetLocalizedCommonString("Exception_cantParseFileLargerThan"));
                }
                catch (WeltetiaInvalidLoginPasswordException)
                {
                    throw new WeltetiaDataSourceException(DataSourceLocalizationSettings.CommonStrings.GetLocalizedCommonString("Exception_IncorrectLoginCred"));
                }
                catch (DuplicateNameException)
                {
                    throw new WeltetiaDataSourceException(DataSourceLocalizationSettings.CommonStrings.GetLocalizedCommonString("Exception_CSVcantbeParsed"));
                }
                catch (ArgumentException)
                {
                    // This clause comes after DuplicateNameException, and it also catches types
                    // derived from ArgumentException, such as ArgumentNullException.
                    throw new WeltetiaDataSourceException(DataSourceLocalizationSettings.CommonStrings.GetLocalizedCommonString("Exception_CSV_IncorrectFormat"));
                }
                catch (FileNotFoundException)
                {
                    throw new WeltetiaDataSourceException(DataSourceLocalizationSettings.CommonStrings.GetLocalizedCommonString("Exception_CSV_FileNotFound"));
                }
            }
        }

        #endregion

        #region Construction

        /// <summary>
        ///
        /// </summary>
        /// <param name="configuration"></param>
        public CSVDataSource(DataSourceConfiguration configuration): base(configuration)
        {
            // Each instance starts with no cached table, so the first read of CsvCachedData
            // triggers the load.
            _csvCacheData = null;
        }

        #endregion

        #region Public Methods

        /// <summary>
        ///
        /// </summary>
        /// <returns></returns>
        protected override DataTable RetrieveData()
        {
           // Delegates to CsvCachedData, so after one successful load every later call returns the
           // same table object.
           return CsvCachedData;
        }

        /// <summary>
        /// Returns the whole file as one string. A WebException whose message equals the localized
        /// unauthorized string becomes WeltetiaInvalidLoginPasswordException, and any other
        /// WebException is rethrown with the URL appended.
        /// </summary>
        private string DownloadFile(string requestUrl, string login, string password)
        {
            var stream = string.Empty;
            try
            {
                stream = "";
                WebRequest myRequest = null;
                // IsSharePointSite opens an SPSite on the URL, so this check by itself touches
                // SharePoint on every download, whatever the URL.
                if (IsSharePointSite(requestUrl))
                {
                    // The elevated site is opened only to check permissions and resolve a user
                    // token. The file itself is read through a second SPSite opened with that
                    // token, so the read runs as that user rather than as the elevated account.
                    SPSecurity.RunWithElevatedPrivileges(delegate ()
                    {
                        using (SPSite spsite = new SPSite(requestUrl))
                        {
                            using (var spweb = spsite.OpenWeb())
                            {
                                SPUserToken token = null;
                                // Both a login and a password are needed to read as the configured
                                // user. Otherwise the token belongs to the current SharePoint user
                                // taken from SPContext.
                                if (!(String.IsNullOrEmpty(login) || String.IsNullOrEmpty(password)))
                                {
                                    // A network logon refuses a wrong password before the login's token is taken.
                                    var loginTokens = login.Split('\\');
                                    new Impersonator(loginTokens.Last(), loginTokens.Length > 1 ? loginTokens[0] : null, password, LogonType.LOGON32_LOGON_NETWORK, LogonProvider.LOGON32_PROVIDER_DEFAULT).Dispose();
                                    // GetUserToken throws if this login lacks Open permission on
                                    // the web.
                                    token = GetUserToken(spsite, spweb, login);
                                }
                                else
                                {
                                    token = GetUserToken(spsite, spweb, SPContext.Current.Web.CurrentUser.ToString());
                                }

                                using (SPSite site = new SPSite(requestUrl, token))
                                {
                                    using (SPWeb web = site.OpenWeb())
                                    {
                                        stream = web.GetFileAsString(requestUrl);
                                    }
                                }
                            }
                        }
                    });
                    // RunWithElevatedPrivileges runs the delegate before it returns, so stream
                    // already holds the file text here.
                    return stream;
                }

                var loginParts = (login ?? string.Empty).Split('\\');
                var userName = string.Empty;
                var domain = string.Empty;
                if (loginParts.Length > 1)
                {
                    domain = loginParts[0];
                    userName = loginParts[1];
                }

                // The web request runs under the application pool identity rather than the
                // caller's. When credentials are given, they are attached to the request instead.
                using (Impersonator.RevertToAppPool())
                {
                    try
                    {
                        // WebRequest.Create picks the request type from the URL scheme: http gives
                        // an HttpWebRequest and file gives a FileWebRequest. If Create throws,
                        // myRequest stays null and the catch below goes to the file fallback.
                        myRequest = WebRequest.Create(requestUrl);
                        //Credentials needed only HTTP/FTP and of cause if rights are not granted for WeltetiaService_App_Pool account
                        if (!(String.IsNullOrEmpty(login) || String.IsNullOrEmpty(password)))
                        {
                            // The full login string, domain part included, is passed as the user
                            // name.
                            myRequest.Credentials = new NetworkCredential(login, password);
                        }

                        using (var response = myRequest.GetResponse())
                        {
                            // For a file request only a null response counts as failure, while for
                            // HTTP any status other than OK throws. Both exceptions land in the
                            // catch below: the HTTP one is rethrown, and the file one leads to the
                            // fallback read.
                            if (myRequest is FileWebRequest)
                            {
                                if (response == null)
                                {
                                    throw new WeltetiaDataSourceException(
                                        DataSourceLocalizationSettings.CommonStrings.GetLocalizedCommonString(
                                            "Exception_WebExceptionFilecantbeOpened"));
                                }
                            }
                            else if (myRequest is HttpWebRequest)
                            {
                                var resp = (HttpWebResponse)response;
                                if (HttpStatusCode.OK != resp.StatusCode)
                                {
                                    throw new WeltetiaDataSourceException(
                                        DataSourceLocalizationSettings.CommonStrings.GetLocalizedCommonString(
                                            "Exception_WebExceptionFilecantbeDownloaded"));
                                }
                            }

                            using (Stream st = response.GetResponseStream())
                            {
                                using (var streamReader = new StreamReader(st))
                                {
                                    stream = streamReader.ReadToEnd();
                                }
                            }
                            return stream;
                        }
                    }
                    catch
                    {
                        // HTTP failures are rethrown unchanged so the outer WebException handler
                        // can inspect them. Every other failure, including a null myRequest,
                        // retries the path as a plain file.
                        if (myRequest is HttpWebRequest)
                        {
                            throw;
                        }
                        try
                        {
                            // LOGON32_LOGON_NEW_CREDENTIALS keeps the local identity and applies
                            // the given credentials to outbound network access, which is what
                            // reading a share path needs. Any failure here, including a bad path,
                            // is wrapped with its message kept.
                            using (new Impersonator(
                                userName,
                                domain,
                                password,
                                LogonType.LOGON32_LOGON_NEW_CREDENTIALS,
                                LogonProvider.LOGON32_PROVIDER_WINNT50))
                            {
                                stream = File.ReadAllText(requestUrl);
                            }
                            return stream;
                        }
                        catch (Exception ex)
                        {
                            throw new WeltetiaDataSourceException(ex.Message, ex);
                        }
                    }
                }
            }
            catch (WebException ex)
            {
                // The match is by message text against a localized string, so it holds only when
                // the exception message equals that string exactly.
                if (ex.Message ==
                    DataSourceLocalizationSettings.CommonStrings.GetLocalizedCommonString("WP_Chart_RemoteserverUnauthorized"))
                {
                    throw new WeltetiaInvalidLoginPasswordException();
                }
                // The message becomes "<original message> Url: <requestUrl>", and the original
                // exception is kept as the inner exception.
                throw new WebException(string.Format("{0} Url: {1}", ex.Message, requestUrl), ex);
            }
        }

        /// <summary>
        /// Check url on sharepoint site with web exception
        /// </summary>
        /// <param name="requestUrl">url</param>
        /// <returns>true-sharepoint site or false</returns>
        private bool IsSharePointSite(string requestUrl)
        {
            // Any exception from the SPSite constructor counts as "not SharePoint", which sends
            // HTTP, FTP and file paths to the WebRequest route.
            var isSpSite = false;
            try
            {
                using (var spsite = new SPSite(requestUrl))
                {
                    if (spsite != null)
                    {
                        isSpSite = true;
                    }

                    return isSpSite;
                }
            }
            catch (Exception)
            {
                return isSpSite;
            }
        }


        private SPUserToken GetUserToken(SPSite spsite, SPWeb spweb, string login)
        {
            // Permission is checked on the given web before the user is resolved. A login without
            // Open permission gets the localized unauthorized message instead of a token.
            if (!spweb.DoesUserHavePermissions(login, SPBasePermissions.Open))
            {
                throw new WeltetiaDataSourceException(
                        DataSourceLocalizationSettings.CommonStrings.GetLocalizedCommonString(
                            "WP_Chart_RemoteserverUnauthorized"));
            }

            // EnsureUser on the root web resolves the login, adding it to the site if it is not
            // there yet. Its UserToken is what DownloadFile opens the second site with.
            return spsite.RootWeb.EnsureUser(login).UserToken;
        }

        /// <summary>
        ///
        /// </summary>
        /// <returns></returns>
        public override System.Collections.Generic.IEnumerable<DataColumn> GetAllColumns()
        {
            // If CsvCachedData yields null, an empty table makes this return no columns. Load
            // errors still propagate.
            return (CsvCachedData ?? new DataTable("Csv Table")).Columns.Cast<DataColumn>();
        }

        /// <summary>
        ///
        /// </summary>
        /// <param name="values"></param>
        /// <returns></returns>
        public override DataSourceConnectResponse Connect(params object[] values)
        {
            // Connect loads the data to prove the configuration works. A missing CsvConfiguration
            // is reported as a false response, but load failures are thrown rather than returned.
            if (Configuration.CsvConfiguration != null)
            {
                RetrieveData();
            }
            else
            {
                return
                    new DataSourceConnectResponse(false,
                                                  DataSourceLocalizationSettings.CommonStrings.GetLocalizedCommonString(
                                                      "WP_Charts_NoCSVInfoResponse"));
            }

            return
                new DataSourceConnectResponse(true,
                                              DataSourceLocalizationSettings.CommonStrings.
                                                  GetLocalizedCommonString(
                                                      "WP_Charts_DataSuccessfullyParsedInfoResponse"));
        }

        #endregion

        #region Private Fields

        /// <summary>
        /// The parsed table shared by every reader of CsvCachedData; null means it has not been
        /// loaded yet.
        /// </summary>
        private DataTable _csvCacheData;

        #endregion
    }
}
