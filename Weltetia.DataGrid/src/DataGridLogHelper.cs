/*
 * Builds one multi-line text record of a web part's exception and writes it to the ULS log as a
 * data grid error. The record holds the ID, title, method, message, stack trace, extra info and
 * the first inner exception. The two-argument overload passes empty title, method and extra info.
 */
using System;
using System.Text;
using Weltetia.Common.Log;
using System.Diagnostics;

namespace Weltetia.DataGrid
{
    public static class DataGridLogHelper
    {
        public static void LogException(string webPartID, Exception ex)
        {
            LogException(webPartID, ex, string.Empty, string.Empty, string.Empty);
        }

        public static void LogException(string webPartID, Exception ex, string title, string methodName, string additionalInfo)
        {
            var strBuilder = new StringBuilder();

            strBuilder.AppendFormat("WebPart ID: {0}\nTitle: {1}\nException Method: {2}\n", webPartID, title, methodName);
            strBuilder.AppendFormat("Exception: {0}\nStackTrace: {1}\nAdditional Info: {2}\n", ex.Message, ex.StackTrace, additionalInfo);

            // Only one level of inner exception is written; any deeper ones are left out.
            if (ex.InnerException != null)
            {
                strBuilder.AppendFormat("Inner Exception: {0}\nInner Exception StackTrace : {1}\n", ex.InnerException.Message, ex.InnerException.StackTrace);
            }

            ULSLogger.LogException(strBuilder.ToString(), EventType.LogEvent_DataGridError, LogType.WeltetiaSPSolution);
        }
    }
}
