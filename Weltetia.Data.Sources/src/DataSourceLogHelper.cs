/*
 * Formats an exception's message and stack trace, together with the data source ID, into one
 * multi-line message and writes it to the ULS log under the Chart event type and Application log
 * type.
 */
#region

using System;
using System.Text;
using Weltetia.Common.Log;

#endregion

namespace Weltetia.Data.Sources
{
    /// <summary>
    ///
    /// </summary>
    public static class DataSourceLogHelper
    {
        /// <summary>
        ///
        /// </summary>
        /// <param name="dataSourceID"></param>
        /// <param name="ex"></param>
        public static void LogException(string dataSourceID, Exception ex)
        {
            StringBuilder logMessageBuilder = new StringBuilder();
            // The ID is placeholder {2} yet prints on the first line. Only one level of
            // InnerException is written, and deeper ones are left out.
            logMessageBuilder.AppendFormat("DataSource ID: {2}\nException: {0}\nStackTrace: {1}\n", ex.Message, ex.StackTrace, dataSourceID);

            if (ex.InnerException != null)
            {
                logMessageBuilder.AppendFormat("Inner Exception: {0}\nInner Exception StackTrace : {1}\n", ex.InnerException.Message, ex.InnerException.StackTrace);
            }

            ULSLogger.LogException(logMessageBuilder.ToString(), EventType.Chart, LogType.Application);
        }
    }
}
