/*
 * Opens the workbook named in an ExcelDataSourceConfiguration as a Stream. The file comes either
 * from a network path, optionally under impersonated Windows credentials, or from a SharePoint
 * file. The caller owns the returned stream and must dispose it, which ExcelDataHelper does
 * through using blocks.
 */
using System;
using System.IO;
using System.Security.Principal;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using Weltetia.Common.Utils;
using Weltetia.Data.Sources.Configuration;

namespace Weltetia.Data.Sources.Components
{
    public class ExcelFileHelper
    {
        /// <summary>
        /// To create the inputstream object for excel file based upon excel file location type.
        /// </summary>
        /// <param name="excelConfig">ExcellDataSourceConfiguration</param>        
        /// <returns>Stream object</returns>        
        public static Stream GetExcelFileStream(ExcelDataSourceConfiguration excelConfig)
        {
            Stream excelFileStream = null;
            // Network files are opened from FilePath directly. Any other location type is treated
            // as a SharePoint file.
            if (excelConfig.LocationType == ExcelFileLocationType.Network)
            {
                string domain = string.Empty;
                string userName = string.Empty;
                // Without a user name, the file is opened under the current identity of the
                // running code.
                if (!string.IsNullOrEmpty(excelConfig.NetworkUserName))
                {
                    if (excelConfig.NetworkUserName.Contains("\\"))
                    {
                        domain = excelConfig.NetworkUserName.Split('\\')[0];
                        userName = excelConfig.NetworkUserName.Split('\\')[1];
                    }
                    else
                    {
                        userName = excelConfig.NetworkUserName;
                    }

                    // The app pool identity is restored first. The NEW_CREDENTIALS logon type then
                    // applies the given credentials only to network access and leaves the local
                    // identity unchanged.
                    using (Impersonator imp1 = Impersonator.RevertToAppPool())
                    {
                        using (Impersonator imp = new Impersonator(userName, domain, excelConfig.NetworkPassword, LogonType.LOGON32_LOGON_NEW_CREDENTIALS, LogonProvider.LOGON32_PROVIDER_WINNT50))
                        {
                            // The file is opened inside the impersonation scope because access is
                            // checked when the handle is opened. The returned stream keeps that
                            // handle after both scopes end.
                            excelFileStream = new StreamReader(excelConfig.FilePath).BaseStream;
                        }
                    }
                }
                else
                {
                    excelFileStream = new StreamReader(excelConfig.FilePath).BaseStream;
                }
            }
            else
            {
                // SharePoint's access-denied handling is turned off so that a denial surfaces as
                // an exception here. The old value is restored in finally on every path.
                bool oldCatchAccessDeniedException = SPSecurity.CatchAccessDeniedException;
                SPSecurity.CatchAccessDeniedException = false;
                SPFile spFile = null;
                try
                {
                    // First looks up FilePath in the root web of the current request's site, which
                    // needs an SPContext.
                    spFile = SPContext.Current.Site.RootWeb.GetFile(excelConfig.FilePath);
                    // When that lookup misses, FilePath is opened as a site URL of its own and
                    // looked up in that site's web.
                    if (!spFile.Exists)
                    {
                        //try to get rid of exception in DevTest environments
                        using (SPSite s = new SPSite(excelConfig.FilePath))
                        {
                            SPSecurity.CatchAccessDeniedException = false;
                            using (SPWeb w = s.OpenWeb())
                            {
                                SPSecurity.CatchAccessDeniedException = false;
                                spFile = w.GetFile(excelConfig.FilePath);
                                if (!spFile.Exists)
                                {
                                    // This exception is caught below and rewrapped with the same
                                    // message.
                                    throw new WeltetiaDataSourceException(DataSourceLocalizationSettings.CommonStrings.GetLocalizedCommonString("Excel_File_NotFound"));
                                }

                                // The stream is produced inside the using blocks, before the SPWeb
                                // and SPSite are disposed.
                                excelFileStream = spFile.OpenBinaryStream().ConvertStreamToMemoryStream();
                            }
                        }
                    }
                    else
                    {
                        excelFileStream = spFile.OpenBinaryStream().ConvertStreamToMemoryStream();
                    }
                }
                catch (Exception ex)
                {
                    // Every failure in this branch, including a missing file or an access denial,
                    // leaves as WeltetiaDataSourceException with the original message.
                    // ExcelDataHelper then matches on that text.
                    throw new WeltetiaDataSourceException(ex.Message, ex);
                }
                finally
                {
                    SPSecurity.CatchAccessDeniedException = oldCatchAccessDeniedException;
                }
            }
            return excelFileStream;
        }
    }
}
