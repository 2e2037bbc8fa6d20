using System;
using System.Collections.Generic;
using Microsoft.SharePoint.Administration;

namespace Weltetia.Common.Log
{
    /// <summary>
    /// The product's events; the value is the event id written to the log.
    /// </summary>
    public enum EventType
    {
        Chart = 1,
        LogEvent_DataGridError = 2,
        DashboardFiltersWebRequestHandlerException = 3
    }

    /// <summary>
    /// The log category an entry is written under.
    /// </summary>
    public enum LogType
    {
        Application,
        WeltetiaSPSolution
    }

    /// <summary>
    /// Writes the product's entries to the SharePoint trace log (ULS) of the local farm.
    /// </summary>
    public class ULSLogger : SPDiagnosticsServiceBase
    {
        private const string AreaName = "Weltetia";

        private static ULSLogger _current;

        private ULSLogger()
            : base(AreaName, SPFarm.Local)
        {
        }

        private static ULSLogger Current
        {
            get { return _current ?? (_current = new ULSLogger()); }
        }

        protected override IEnumerable<SPDiagnosticsArea> ProvideAreas()
        {
            List<SPDiagnosticsCategory> categories = new List<SPDiagnosticsCategory>();
            foreach (LogType logType in Utils.Utils.EnumGetValues<LogType>())
            {
                categories.Add(new SPDiagnosticsCategory(logType.ToString(), TraceSeverity.High, EventSeverity.Error));
            }
            return new List<SPDiagnosticsArea> { new SPDiagnosticsArea(AreaName, categories) };
        }

        /// <summary>
        /// Writes a web part's exception as an error.
        /// </summary>
        public static void LogException(string webPartId, Exception ex, EventType eventType)
        {
            LogException(string.Format("WebPart ID: {0}\nException: {1}", webPartId, ex), eventType, LogType.WeltetiaSPSolution);
        }

        /// <summary>
        /// Writes the message as an error; a failure to log is not passed on to the caller.
        /// </summary>
        public static void LogException(string message, EventType eventType, LogType logType)
        {
            try
            {
                Current.WriteTrace((uint)eventType, Current.Areas[AreaName].Categories[logType.ToString()], TraceSeverity.High, message);
            }
            catch
            {
            }
        }
    }
}
