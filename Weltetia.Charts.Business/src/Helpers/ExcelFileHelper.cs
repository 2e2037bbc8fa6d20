/*
 * Opens the configured Excel file as a stream, either from a path under impersonated credentials
 * or from SharePoint. The branch depends only on FileLocation, Username and Password, and the
 * caller owns and must dispose the returned stream.
 */
using System;
using System.IO;
using Weltetia.Common.Utils;
using Weltetia.Charts.DAL.Providers;
using Microsoft.SharePoint;
using Impersonator = Weltetia.Data.Sources.Components.Impersonator;
using LogonType = Weltetia.Data.Sources.Components.LogonType;
using LogonProvider = Weltetia.Data.Sources.Components.LogonProvider;

namespace Weltetia.Charts.Business.Helpers
{
    internal static class ExcelFileHelper
    {

        public static Stream GetExcelFileStream(ProviderConfiguration Configuration, ExcelConfiguration excelConfiguration)
        {
            Stream fileStream = null;

            // For Url/path based access, we need to user impersonation method to access file
            if (!String.IsNullOrEmpty(excelConfiguration.FileLocation) && !String.IsNullOrEmpty(excelConfiguration.Username)
                && !String.IsNullOrEmpty(excelConfiguration.Password) && excelConfiguration.FileLocation != "0")
            {
                // The text before the first backslash of Username is passed to the Impersonator as
                // its second argument; the full Username is passed first.
                string username = excelConfiguration.Username.Split('\\')[0];
                using (var ctx = Impersonator.RevertToAppPool())
                {
                    using (var wid = new Impersonator(excelConfiguration.Username, username, excelConfiguration.Password, LogonType.LOGON32_LOGON_NEW_CREDENTIALS, LogonProvider.LOGON32_PROVIDER_WINNT50))
                    {
                        // The file is opened while the impersonation is active and its stream is
                        // returned after both scopes close.
                        fileStream = new StreamReader(excelConfiguration.FileUrl).BaseStream;
                    }
                }
            }
            else
            {
                bool catchAccessDeniedException = SPSecurity.CatchAccessDeniedException;

                // The current value is saved first so the finally block can restore it. With the
                // flag off, an access-denied error reaches the catch below as an exception.
                SPSecurity.CatchAccessDeniedException = false;
                SPFile file = null;
                try
                {
                    // The file is first looked up in the root web of the current site collection.
                    // If it is not there, the URL itself is opened as a site.
                    file = SPContext.Current.Site.RootWeb.GetFile(excelConfiguration.FileUrl);
                    if (!file.Exists)
                    {
                        using (SPSite site = new SPSite(excelConfiguration.FileUrl))
                        {
                            SPSecurity.CatchAccessDeniedException = false;

                            using (SPWeb rootWeb = site.OpenWeb())
                            {
                                SPSecurity.CatchAccessDeniedException = false;
                                file = rootWeb.GetFile(excelConfiguration.FileUrl);
                                if (!file.Exists)
                                {
                                    throw new WeltetiaChartsException("Excel file not found or You do not have access to the file.<br/>Please also check if file is checked out to you only.");
                                }
                                // The content is copied into a memory stream, so it stays readable
                                // after the SPSite and SPWeb are disposed.
                                fileStream = Weltetia.Common.Utils.Utils.ConvertStreamToMemoryStream(file.OpenBinaryStream());
                            }
                        }
                    }
                    else
                    {
                        fileStream = Weltetia.Common.Utils.Utils.ConvertStreamToMemoryStream(file.OpenBinaryStream());
                    }
                }
                catch (Exception ex)
                {
                    // The not-found exception above is also caught here and rewrapped with the
                    // same message.
                    throw new WeltetiaChartsException(ex.Message, ex);
                }
                finally
                {
                    SPSecurity.CatchAccessDeniedException = catchAccessDeniedException;
                }
            }

            return fileStream;
        }
    }
}
