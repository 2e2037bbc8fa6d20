/*
 * Creates the lists the charts keep their data in when the feature is turned on, and removes a
 * chart web part's files when it is turned off. FeatureDeactivating uses GetWeb
 * to find the target web from the feature's scope, then deletes every web part gallery file whose
 * name contains "Weltetia". Log appends messages to a dated file but writes only under an
 * installer, and it ignores any failure.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Permissions;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Security;
using System.Security.Principal;
using System.Security.Policy;
using System.IO;
namespace Weltetia.Charts
{
    public class FeatureReceiver : SPFeatureReceiver
    {
        public Type GetWebPartType()
        {
            return (typeof(Weltetia.Charts.WeltetiaChartWebPart));
        }

        public override void FeatureActivated(SPFeatureReceiverProperties properties)
        {
            // The lists the charts read and write; the error log's lookups need the chart and
            // provider configuration lists first.
            SPWeb web = GetWeb(properties);
            {
                Weltetia.Charts.DAL.MF.CreateLists(web, null);
                new Weltetia.Charts.DAL.Managers.ActivationManager().CreateList(web);
                Weltetia.Charts.Logs.LogManager.CreateList(web);
            }
        }

        public override void FeatureDeactivating(SPFeatureReceiverProperties properties)
        {
            SPWeb site = GetWeb(properties);
            {
                // Matches are copied into a list first, so deleting items does not change the
                // gallery collection while it is being enumerated. The name test is
                // case-sensitive.
                List<SPListItem> jsCssFiles = (from li in site.GetCatalog(SPListTemplateType.WebPartCatalog).Items.Cast<SPListItem>()
                                               where li.File.Name.Contains("Weltetia")
                                               select li).ToList();
                for (int i = jsCssFiles.Count - 1; i >= 0; i--)
                {
                    jsCssFiles[i].Delete();
                }
            }
        }

        private static void Log(string Message)
        {
            try
            {
                // Writes only when there is no SharePoint request context and the call stack
                // includes the installer's Main method. The month-day-year date in the file name
                // gives each day its own log file.
                if (SPContext.Current == null && Environment.StackTrace.Contains("CodePlex.SharePointInstaller.Program.Main()"))
                {
                    File.AppendAllText(string.Format("{0}\\WeltetiaDataParts Installation Log {1}.log", Environment.CurrentDirectory, DateTime.Now.ToString("MM-dd-yyyy")), Message + Environment.NewLine, System.Text.Encoding.UTF8);
                }
            }
            catch
            {
            }
        }

        private static SPWeb GetWeb(SPFeatureReceiverProperties properties)
        {
            SPWeb web = null;
            if (properties.Feature.Parent is SPWeb)
            {
                web = ((SPWeb)properties.Feature.Parent);
            }
            // A site collection scope maps to its root web. Any other parent leaves the result
            // null.
            if (properties.Feature.Parent is SPSite)
            {
                web = ((SPSite)properties.Feature.Parent).RootWeb;
            }
            return web;
        }

        public override void FeatureInstalled(SPFeatureReceiverProperties properties)
        {
        }

        public override void FeatureUninstalling(SPFeatureReceiverProperties properties)
        {
        }
    }
}
