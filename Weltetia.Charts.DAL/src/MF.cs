/*
 * Creates or deletes the six chart-related lists on a SharePoint web through six manager classes,
 * always in the same order: data sets, chart configurations, provider configurations, filter
 * operations, aggregate cases, export charts. Both methods run under elevated privileges and
 * reopen the site and web by ID so the managers work on elevated objects. They turn on
 * AllowUnsafeUpdates for the work and then put back the value it had before.
 */
using Weltetia.Charts.DAL.Managers;
using Weltetia.Logs.Services;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;

namespace Weltetia.Charts.DAL
{
    /// <summary>
    /// Delete/Create Lists
    /// </summary>
    public static class MF
    {
        /// <summary>
        /// The optional modifyFunction callback receives each CreateList result in turn; a null
        /// callback still creates every list.
        /// </summary>
        public static void CreateLists(SPWeb web, ModifyList modifyFunction)
        {
            SPSecurity.RunWithElevatedPrivileges(
                    delegate ()
                    {
                        // Objects opened inside the elevated delegate carry elevated rights,
                        // unlike the caller's web; the using blocks dispose of them when the work
                        // ends.
                        using (SPSite elevatedSite = new SPSite(web.Site.ID))
                        using (SPWeb elevatedWeb = elevatedSite.OpenWeb(web.ID))
                        {
                        // Reassigns only the captured parameter, so the caller's SPWeb reference
                        // is untouched while every later call here targets the elevated web.
                        web = elevatedWeb;
                        // Saved from the elevated web so the same flag can be restored after all
                        // six lists are done.
                        bool allowUnsafeUpdates = web.AllowUnsafeUpdates;
                        web.AllowUnsafeUpdates = true;
                        if (modifyFunction != null)
                        {
                            modifyFunction(new DataSetManager().CreateList(web));
                        }
                        else
                        {
                            new DataSetManager().CreateList(web);
                        }
                        // The flag is set to true again before each manager runs, so the next
                        // CreateList still has unsafe updates enabled if the previous call turned
                        // them off.
                        web.AllowUnsafeUpdates = true;
                        if (modifyFunction != null)
                        {
                            modifyFunction(new ChartConfigurationManager().CreateList(web));
                        }
                        else
                        {
                            new ChartConfigurationManager().CreateList(web);
                        }
                        web.AllowUnsafeUpdates = true;
                        if (modifyFunction != null)
                        {
                            modifyFunction(new ProviderConfigurationManager().CreateList(web));
                        }
                        else
                        {
                            new ProviderConfigurationManager().CreateList(web);
                        }
                        web.AllowUnsafeUpdates = true;
                        if (modifyFunction != null)
                        {
                            modifyFunction(new FilterOperationManager().CreateList(web));
                        }
                        else
                        {
                            new FilterOperationManager().CreateList(web);
                        }
                        web.AllowUnsafeUpdates = true;
                        if (modifyFunction != null)
                        {
                            modifyFunction(new AggregateCaseManager().CreateList(web));
                        }
                        else
                        {
                            new AggregateCaseManager().CreateList(web);
                        }
                        web.AllowUnsafeUpdates = true;
                        if (modifyFunction != null)
                        {
                            modifyFunction(new ExportChartsManager().CreateList(web));
                        }
                        else
                        {
                            new ExportChartsManager().CreateList(web);
                        }
                        // Restores the value saved before the first CreateList, after all six
                        // managers have run.
                        web.AllowUnsafeUpdates = allowUnsafeUpdates;
                        }
                    }
                );

        }

        public static void DeleteLists(SPWeb web)
        {
            // Deletes the lists with the same elevation and manager order as CreateLists, but with
            // no callback, and sets the flag only once for all six deletions.
            SPSecurity.RunWithElevatedPrivileges(
                    delegate ()
                    {
                        using (SPSite elevatedSite = new SPSite(web.Site.ID))
                        using (SPWeb elevatedWeb = elevatedSite.OpenWeb(web.ID))
                        {
                        web = elevatedWeb;
                        bool allowUnsafeUpdates = web.AllowUnsafeUpdates;
                        web.AllowUnsafeUpdates = true;
                        new DataSetManager().DeleteList(web);
                        new ChartConfigurationManager().DeleteList(web);
                        new ProviderConfigurationManager().DeleteList(web);
                        new FilterOperationManager().DeleteList(web);
                        new AggregateCaseManager().DeleteList(web);
                        new ExportChartsManager().DeleteList(web);
                        // Puts back the flag value read before the deletions.
                        web.AllowUnsafeUpdates = allowUnsafeUpdates;
                        }
                    }
                );

        }
    }
}
