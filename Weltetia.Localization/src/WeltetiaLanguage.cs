using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Weltetia.Common;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint;

namespace Weltetia.Localization
{

    public class WeltetiaLanguage
    {
        /// <summary>
        /// Name of language e.g en-US
        /// </summary>
        public string Name { get; set; }
        /// <summary>
        /// Descriptive name. e.g English - United States
        /// </summary>
        public string DescriptiveName { get; set; }

        public WeltetiaLanguage(string Name, string DescriptiveName)
        {
            this.Name = Name;
            this.DescriptiveName = DescriptiveName;
        }
    }

    public class WeltetiaServerLanguage
    {
        /// <summary>
        /// Server relative site collection URL. e.g http://sitecollectionURL/
        /// </summary>
        public string SiteCollectionURL { get; set; }
        /// <summary>
        /// LCID of language assigned to a specific site collection
        /// </summary>
        public int LCID { get; set; }


        public WeltetiaServerLanguage(string SiteCollectionURL, int LCID)
        {
            this.SiteCollectionURL = SiteCollectionURL;
            this.LCID = LCID;
        }
    }

    /// <summary>
    /// Holds available languages. 1033 is default.
    /// </summary>
    class WeltetiaLanguageSettingsPersisted : SPPersistedObject
    {
        
        [Persisted]
        public Dictionary<int, string> WeltetiaAvailableLanguage = new Dictionary<int, string>();

        [Persisted]
        public Dictionary<Guid, string> WeltetiaLanguageSettings = new Dictionary<Guid, string>();

        public WeltetiaLanguageSettingsPersisted()
        { 
        
        }

         public WeltetiaLanguageSettingsPersisted(string name, SPPersistedObject parent)
            : base(name, parent)
        {

        }

        public WeltetiaLanguageSettingsPersisted(string name, SPPersistedObject parent, Guid id)
            : base(name, parent, id)
        {

        }
    }
}
