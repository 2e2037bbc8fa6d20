/*
 * Writes log entries to the Windows event log under a source that is registered on first
 * initialization. Initialize reads the log name and source from the provider's settings and
 * creates the event source in that log if it does not yet exist. Log then writes each message
 * under that source, with an entry type matched to the LogType.
 */
using System;
using System.Collections.Specialized;
using System.Diagnostics;
using Dev.Core.Utils.Extensions;

namespace Dev.Core.Logs.Providers
{
    public class EventLogProvider : BaseLogProvider
    {
        private const string SourcePropertyName = "source";
        private const string FileNamePropertyName = "fileName";

        private const string DefaultFileName = "Dev_log";

        private string source;
        private string fileName;

        /// <summary>
        /// Gets or sets the source.
        /// </summary>
        /// <value>The source.</value>
        public string Source
        {
            get { return this.source; }
            set { this.source = value; }
        }

        /// <summary>
        /// Gets or sets the name of the file.
        /// </summary>
        /// <value>The name of the file.</value>
        public string FileName
        {
            get { return this.fileName; }
            set { this.fileName = value; }
        }

        /// <summary>
        /// Initializes the specified name.
        /// </summary>
        /// <param name="name">The name.</param>
        /// <param name="config">The config.</param>
        public override void Initialize(string name, NameValueCollection config)
        {
            base.Initialize(name, config);

            // The fileName setting names the event log the source is registered in; without it the
            // source goes into a log named Dev_log.
            this.FileName = config.GetValueOrDefault(FileNamePropertyName, DefaultFileName);
            this.Source = GetSource(config);

            // Checking for and creating event sources needs permissions the process may lack, in
            // which case these calls throw during initialization. A source that already exists
            // keeps its existing log even if fileName differs.
            if (!EventLog.SourceExists(this.Source))
            {
                EventLog.CreateEventSource(this.Source, this.FileName);
            }
        }

        /// <summary>
        /// Writes the specified message to the log.
        /// </summary>
        /// <param name="type">The type.</param>
        /// <param name="message">The message.</param>
        public override void Log(LogType type, string message)
        {
            
            EventLogEntryType entryType;

            switch (type)
            {
                case LogType.Error:
                    entryType = EventLogEntryType.Error;
                    break;
                case LogType.Info:
                    entryType = EventLogEntryType.Information;
                    break;
                // Any other LogType value, including an uninitialized 0, is recorded as an error.
                default:
                    entryType = EventLogEntryType.Error;
                    break;
            }

            // The message is written as given, without the date and type header that FormatMessage
            // adds for the other targets.
            EventLog.WriteEntry(this.Source, message, entryType);
        }

        private string GetSource(NameValueCollection config)
        {
            string result = config.GetValueOrDefault(SourcePropertyName, String.Empty);
            if (!String.IsNullOrEmpty(result))
            {
                return result;
            }
            
            if (!String.IsNullOrEmpty(AppDomain.CurrentDomain.SetupInformation.ApplicationName))
            {
                return AppDomain.CurrentDomain.SetupInformation.ApplicationName;
            }

            return AppDomain.CurrentDomain.FriendlyName;
        }
    }
}
