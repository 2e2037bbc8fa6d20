/*
 * Holds a web part's ID, type name and title as plain strings, and nothing checks these values.
 */
using System;
using Weltetia.Charts;

namespace Weltetia.Charts
{
    public class WeltetiaWebParts
    {
        #region Properties
        public String WebPartID { get; set; }
        public string WebPartType { get; set; }
        public string WebPartTitle { get; set; }
        #endregion

        #region Initializer
        public WeltetiaWebParts()
        { }

        /// <summary>
        /// Stores the three arguments exactly as given, so null or empty values are kept.
        /// </summary>
        public WeltetiaWebParts(string webPartId, string webPartType, String webPartTitle)
        {
            this.WebPartID = webPartId;
            this.WebPartType = webPartType;
            this.WebPartTitle = webPartTitle;
        }
        #endregion
    }
}
