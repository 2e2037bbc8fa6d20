/*
 * Classifies a log entry as informational (value 0) or error (value 1).
 */
#region Using Directives


#endregion

namespace Weltetia.Charts.Logs
{
    public enum LogEntryType
    {
        Info,
        Error
    }
}
