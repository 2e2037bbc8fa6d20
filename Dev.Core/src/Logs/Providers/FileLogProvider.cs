/*
 * Appends log entries to a text file in a configured folder. Initialize reads the folder and an
 * optional file name from the provider settings. Log formats each message with the base layout,
 * then opens, appends to and closes the file on every call. With no file name, the name comes from
 * the current date, so entries group into one file per day.
 */
using System;
using System.Collections.Specialized;
using System.Configuration.Provider;
using System.Globalization;
using System.IO;
using Dev.Core.Utils.Extensions;

namespace Dev.Core.Logs.Providers
{
    public class FileLogProvider : BaseLogProvider
    {
        private const string FolderPropertyName = "folder";
        private const string FileNamePropertyName = "fileName";

        private string _folder;
        private string _fileName;

        /// <summary>
        /// Gets or sets the folder.
        /// </summary>
        /// <value>The folder.</value>
        public string Folder
        {
            get { return this._folder; }
            set { this._folder = value; }
        }

        /// <summary>
        /// Gets or sets the name of the file.
        /// </summary>
        /// <value>The name of the file.</value>
        public string FileName
        {
            get { return this._fileName; }
            set { this._fileName = value; }
        }

        public override void Initialize(string name, NameValueCollection config)
        {
            base.Initialize(name, config);
            
            this.Folder = config.GetValueOrDefault(FolderPropertyName, string.Empty);
            this.FileName = config.GetValueOrDefault(FileNamePropertyName, String.Empty);
        }

        /// <summary>
        /// Writes the specified message to the log.
        /// </summary>
        /// <param name="type">The type.</param>
        /// <param name="message">The message.</param>
        public override void Log(LogType type, string message)
        {
            // If no folder is configured, or the folder does not exist, the entry is dropped
            // silently instead of throwing.
            if (!string.IsNullOrEmpty(Folder))
            {
                string logFile = this.GetLogFilePath();

                if (Directory.Exists(this.Folder))
                {
                    using (StreamWriter sw = new StreamWriter(logFile, true))
                    {
                        sw.WriteLine(FormatMessage(type, message));
                    }
                }
            }
        }

        /// <summary>
        /// Gets the log file path.
        /// </summary>
        /// <returns></returns>
        private string GetLogFilePath()
        {
            string logFileName;

            if (String.IsNullOrEmpty(this.FileName))
            {
                // One file per day, e.g. 2026-12-18.log.
                logFileName = String.Format("{0}.log", DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
            }
            else 
            {
                logFileName = this._fileName;
            }

            string pattern = "{0}\\{1}";
            // Avoids a doubled separator: folder C:\Logs with file app.log gives C:\Logs\app.log,
            // and folder C:\Logs\ gives the same path.
            if (this.Folder.EndsWith("\\"))
            {
                pattern = "{0}{1}";
            }

            return String.Format(pattern, this.Folder, logFileName);
        }
    }
}
