/*
 * Keeps a farm-wide list of available languages in a SharePoint persisted object under one fixed
 * ID, and looks up localized resource strings for a site in a language chosen from that list.
 * CreatePersistedObject resets the stored object so that only LCID 1033 is listed. AddLanguage and
 * DeleteLanguage load the same object by ID, change its dictionary and save it.
 * CurrentSiteLanguage picks the site's LCID if it is listed and 1033 if not. The GetLocalized
 * methods pass that LCID and a "$Resources: " key to SPUtility. AddLanguage and DeleteLanguage
 * cast the stored object directly, so it must already exist, which IfObjectExist can check.
 */
using System;
using System.Collections.Generic;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Weltetia.Common;
using Newtonsoft.Json;
using Microsoft.SharePoint.Utilities;
using System.Web;

namespace Weltetia.Localization
{
    public static class LanguageSettingsGlobal
    {
        private static Guid _LanguageSettingsID;


        public static Guid LanguageSettingsID
        {
            get
            {
                // Guid.Empty marks the field as not yet set, so the fixed ID is assigned on the
                // first read and then reused. Every caller gets the same ID for finding the
                // persisted object.
                if (_LanguageSettingsID == Guid.Empty)
                {
                    _LanguageSettingsID = new Guid("33f56834-c144-44ae-91df-13252e929ec8");
                }

                return _LanguageSettingsID;
            }
        }

      
    }

    public class LanguageSettings
    {
        /// <summary>
        /// Cached result of CurrentSiteLanguage; 0 means it has not been resolved yet.
        /// </summary>
        private int _CurrentSiteLanguage;
        private string _productType;
        private string _resourceType;

        /// <summary>
        /// The LCID of the site. This parameter can be used on Server Language page to set available languages on the server.
        /// </summary>
        public int ActualLCID { get; private set; }

        /// <summary>
        /// Product Type - Charts, DataGrid, DashboardsFilters. Use WeltetiaProductType.
        /// </summary>
        public WeltetiaProductType ProductType { get; private set; }

        /// <summary>
        /// Default value is 1033
        /// </summary>
        public int CurrentSiteLanguage
        {
            get
            {
                // Precondition: the parameterless constructor leaves ActualLCID at 0, so reading
                // this property from such an instance throws.
                if (ActualLCID == 0)
                {
                    throw new WeltetiaLanguageSettingsException("LCID of Site Collection is not set");
                }

                // Example: with ActualLCID 1031 and a store listing 1033 and 1031, this resolves
                // to 1031. If the store lists only 1033, it resolves to 1033.
                if (this._CurrentSiteLanguage == 0)
                {

                    // Retrieve available languages on the server
                    try
                    {
                        // If the persisted object is missing or the lookup fails, the exception is
                        // swallowed and the cache stays 0, so the next read tries again.
                        WeltetiaLanguageSettingsPersisted cAvailableLanguages =
                            (WeltetiaLanguageSettingsPersisted)SPFarm.Local.GetObject(LanguageSettingsGlobal.LanguageSettingsID);

                        if (cAvailableLanguages.WeltetiaAvailableLanguage.ContainsKey(this.ActualLCID))
                        {
                            this._CurrentSiteLanguage = this.ActualLCID;
                        }
                        else
                        {
                            this._CurrentSiteLanguage = 1033;
                        }
                    }
                    catch { }
                }

                if (this._CurrentSiteLanguage != 0)
                {
                    return this._CurrentSiteLanguage;
                }

                // Fallback after a failed lookup; it is not cached.
                return 1033;
            }
        }

        private string CurrentProductResouce
        {
            get
            {
                // Each listed product maps to a resource file under the same folder. If
                // ProductType matches no case, the fields keep their earlier values, which are
                // null on a fresh instance, and the name becomes "//".
                switch (this.ProductType)
                {
                    case WeltetiaProductType.WeltetiaDataGrid:
                        _productType = "Weltetia//DataParts";
                        _resourceType = "DataGridLanguageStrings";
                        break;
                    case WeltetiaProductType.WeltetiaCharts:
                        _productType = "Weltetia//DataParts";
                        _resourceType = "ChartsLanguageStrings";
                        break;
                    case WeltetiaProductType.WeltetiaFilter:
                        _productType = "Weltetia//DataParts";
                        _resourceType = "DashboardFiltersLanguageStrings";
                        break;
                }

                // Example: WeltetiaCharts gives "Weltetia//DataParts//ChartsLanguageStrings".
                return string.Format("{0}//{1}", _productType, _resourceType);
            }
        }

        private string CommonStringsResourceFileName
        {
            get
            {
                return "Weltetia//CommonStrings";
            }
        }

        public LanguageSettings(int actualLCID)
        {
            this.ActualLCID = actualLCID;
        }

        public LanguageSettings(int actualLCID, WeltetiaProductType productType)
        {
            this.ActualLCID = actualLCID;
            this.ProductType = productType;
        }

        public LanguageSettings()
        { 
        
        }

        /// <summary>
        /// Replaces whatever is stored under the fixed ID with a new object holding only 1033, so
        /// any languages added earlier are lost.
        /// </summary>
        public void CreatePersistedObject()
        {
            WeltetiaLanguageSettingsPersisted cAvailableLanguages =
                new WeltetiaLanguageSettingsPersisted("WeltetiaLanguageSettings", SPFarm.Local,
                    LanguageSettingsGlobal.LanguageSettingsID);

            // Designate 1033 as default.
            WeltetiaLanguage cLanguage = new WeltetiaLanguage("en-US", "English - United States");


            // Errors from Delete are ignored, so the reset still goes ahead when nothing is stored
            // yet.
            try
            {
                cAvailableLanguages.Delete();
            }
            catch { }

            cAvailableLanguages = new WeltetiaLanguageSettingsPersisted("WeltetiaLanguageSettings", SPFarm.Local,
                    LanguageSettingsGlobal.LanguageSettingsID);
            // Values are JSON strings of WeltetiaLanguage keyed by LCID, the same format that
            // AddLanguage uses.
            cAvailableLanguages.WeltetiaAvailableLanguage.Add(1033, JsonConvert.SerializeObject(cLanguage));

            cAvailableLanguages.Update(false);
        }

        /// <summary>
        /// Adds a language to the available languages if it is not already present.
        /// </summary>
        public void AddLanguage(int LCID, string name, string descriptiveName)
        {
           
            // An LCID that is already present keeps its old names, and nothing is saved in that
            // case.
            WeltetiaLanguageSettingsPersisted cAvailableLanguages =
                (WeltetiaLanguageSettingsPersisted)SPFarm.Local.GetObject(LanguageSettingsGlobal.LanguageSettingsID);

            // Check if language already exists.
            if (!cAvailableLanguages.WeltetiaAvailableLanguage.ContainsKey(LCID))
            {
                WeltetiaLanguage cLanguage = new WeltetiaLanguage(name, descriptiveName);
                cAvailableLanguages.WeltetiaAvailableLanguage.Add(LCID, JsonConvert.SerializeObject(cLanguage));
                cAvailableLanguages.Update();
            }
        }

        public void DeleteLanguage(int LCID)
        {

            // Removing an LCID that is not listed is not an error; Update runs in either case.
            WeltetiaLanguageSettingsPersisted cAvailableLanguages =
                (WeltetiaLanguageSettingsPersisted)SPFarm.Local.GetObject(LanguageSettingsGlobal.LanguageSettingsID);

            // Check if language exists.

            if (cAvailableLanguages.WeltetiaAvailableLanguage.ContainsKey(LCID))
            {
                cAvailableLanguages.WeltetiaAvailableLanguage.Remove(LCID);
            }

            cAvailableLanguages.Update();
        }

        public bool IfObjectExist()
        {
            // A non-null result means CreatePersistedObject has stored the object under the fixed
            // ID.
            var result = SPFarm.Local.GetObject(LanguageSettingsGlobal.LanguageSettingsID);

            return result != null;
        }

        public string GetLocalizedString(string strKey)
        {
            // Example: strKey "Title" becomes "$Resources: Title", read from the current product's
            // resource file in the site language. It throws if ActualLCID is 0.
            return SPUtility.GetLocalizedString(string.Concat("$Resources: ", strKey), this.CurrentProductResouce, (uint)this.CurrentSiteLanguage);
        }

        public string GetLocalizedString(string strKey, string resourceFileName)
        {
            // Same lookup as above, but the caller supplies the resource file name.
            return SPUtility.GetLocalizedString(string.Concat("$Resources: ", strKey), resourceFileName, (uint)this.CurrentSiteLanguage);
        }

        public string GetLocalizedCommonString(string strKey)
        {
            // Reads from the shared common-strings file, whatever the product type.
            return SPUtility.GetLocalizedString(string.Concat("$Resources: ", strKey), this.CommonStringsResourceFileName, (uint)this.CurrentSiteLanguage);
        }

      
    }
}
