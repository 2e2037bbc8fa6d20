/*
 * Writes messages to the SharePoint Unified Logging Service under its own diagnostics area. A
 * lazily created singleton, built against the local farm, uses ProvideAreas to declare one area
 * holding an Error and an Information category. LogException looks up the matching category and
 * writes a trace, and any exception along the way is caught so it does not reach the caller.
 */
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using System.Collections.Generic;

namespace Weltetia.Charts.Logs
{
    public class SPULS : SPDiagnosticsServiceBase
    {
        private const string productID = "Weltetia Charts";

        private const uint eventID = 54045;

        private static SPULS ulsManager;

        private static SPDiagnosticsArea diagnosticsArea = null;

        private const string catErrorText = "Error";

        private const string catInformationText = "Information";

        private static SPDiagnosticsCategory catError = null;

        private static SPDiagnosticsCategory catInformation = null;

        private static SPULS Manager
        {
            get
            {
                if (ulsManager == null)
                    ulsManager = new SPULS();
                return ulsManager;
            }
        }
        private static SPDiagnosticsArea DiagnosticsArea
        {
            get
            {
                if (diagnosticsArea == null)
                    diagnosticsArea = Manager.Areas[productID];
                return diagnosticsArea;
            }
        }

        private SPULS()
            : base(productID, SPFarm.Local)
        {
        }

        /// <summary>
        /// Returns cat when it is already set, otherwise reads the category by name from the area.
        /// Because cat is passed by value, the result goes only to the caller and the field passed
        /// in is left unchanged.
        /// </summary>
        private static SPDiagnosticsCategory GetCategory(SPDiagnosticsCategory cat, string name)
        {
            if (cat == null)
                cat = DiagnosticsArea.Categories[name];
            return cat;
        }

        protected override IEnumerable<SPDiagnosticsArea> ProvideAreas()
        {
            // The Error category traces at High with Error events, and Information traces at
            // Verbose with Information events. These names must equal catErrorText and
            // catInformationText for GetCategory to find them.
            List<SPDiagnosticsCategory> k = new List<Microsoft.SharePoint.Administration.SPDiagnosticsCategory>(){new SPDiagnosticsCategory(catErrorText, 
				TraceSeverity.High, EventSeverity.Error), new SPDiagnosticsCategory(catInformationText, TraceSeverity.Verbose, 
				EventSeverity.Information)};
            return new List<SPDiagnosticsArea>() { new SPDiagnosticsArea(productID, k) };
        }

        public static void LogException(string rawMsg, LogEntryType msgType)
        {
            // The try also covers creating the singleton and looking up the area and category, so
            // failures from any of these steps are discarded.
            try
            {
                // LogEntryType values other than Info and Error write nothing.
                switch (msgType)
                {
                    case LogEntryType.Info:
                        // Both branches write at TraceSeverity.High whatever the category's
                        // default, and each entry carries eventID.
                        Manager.WriteTrace(SPULS.eventID, GetCategory(catInformation, catInformationText), TraceSeverity.High, rawMsg);
                        break;
                    case LogEntryType.Error:
                        Manager.WriteTrace(SPULS.eventID, GetCategory(catError, catErrorText), TraceSeverity.High, rawMsg);
                        break;
                }
            }
            catch { };
        }
    }
}
