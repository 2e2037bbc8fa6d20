/*
 * Base for the log targets: each subclass supplies only the string Log, while the exception
 * overload here flattens an exception chain into text and hands it to that method. FormatMessage
 * is the shared entry layout that subclasses call before writing. Subclasses get their settings
 * through the ProviderBase Initialize step, which the log manager runs when it creates them.
 */
using System;
using System.Configuration.Provider;
using System.Text;

namespace Dev.Core.Logs.Providers
{
    public abstract class BaseLogProvider : ProviderBase
    {
        /// <summary>
        /// Writes the specified message to the log.
        /// </summary>
        /// <param name="type">The type.</param>
        /// <param name="message">The message.</param>
        public abstract void Log(LogType type, string message);

        /// <summary>
        /// Logs the specified type.
        /// </summary>
        /// <param name="type">The type.</param>
        /// <param name="exception">The exception.</param>
        public virtual void Log(LogType type, Exception exception)
        {
            // The exception text, including every inner exception, is built once and then routed
            // through the string overload, so each subclass decides where it goes; a null
            // exception throws inside FormatException.
            StringBuilder builder = new StringBuilder();
            FormatException(builder, exception);

            string message = builder.ToString();

            Log(type, message);
        }

        /// <summary>
        /// Formats the message for including into log
        /// </summary>
        /// <param name="type">The type.</param>
        /// <param name="message">The message.</param>
        /// <returns></returns>
        protected virtual string FormatMessage(LogType type, string message)
        {
            var builder = new StringBuilder();

            // Date and time come from two separate DateTime.Now reads in the current culture's
            // short formats; for type Error and message "disk full" the entry ends with "Message
            // type: Error | Message: disk full".
            builder.AppendFormat("Date: {0} | ", DateTime.Now.ToShortDateString());
            builder.AppendFormat("Time: {0} | ", DateTime.Now.ToShortTimeString());
            builder.AppendFormat("Message type: {0} | ", type);
            builder.AppendFormat("Message: {0}", message);

            return builder.ToString();
        }

        /// <summary>
        /// Formats the exception to render it into log
        /// </summary>
        /// <param name="builder">The builder.</param>
        /// <param name="ex">The ex.</param>
        protected virtual void FormatException(StringBuilder builder, Exception ex)
        {
            builder.Append(ex.Message);
            builder.AppendFormat(" | Source: {0}", ex.Source);
            builder.AppendFormat(" | TargeSite: {0}", ex.TargetSite);
            builder.Append(Environment.NewLine);
            builder.AppendFormat("StackTrace: {0} ", ex.StackTrace);

            // Recurses once per inner exception, so a chain of three exceptions yields three
            // blocks, the later two each after an "Inner Exception" line.
            if (ex.InnerException != null)
            {
                builder.AppendLine();
                builder.AppendLine("Inner Exception");
                FormatException(builder, ex.InnerException);
            }
        }
    }
}
