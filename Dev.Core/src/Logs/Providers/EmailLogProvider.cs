/*
 * Sends each log entry as an email. Initialize stores recipient, sender and subject from the
 * provider settings. Every Log call builds a fresh EmailSender, which takes its SMTP server,
 * credentials and SSL flag from application settings, and sends the formatted message
 * synchronously.
 */
using System;
using System.Collections.Specialized;
using Dev.Core.Mail;
using Dev.Core.Utils.Extensions;

namespace Dev.Core.Logs.Providers
{
    public class EmailLogProvider : BaseLogProvider
    {
        private const string MailToPropertyName = "mailTo";
        private const string MailFromPropertyName = "mailFrom";
        private const string MailSubjectPropertyName = "mailSubject";

        public string MailTo { get; set; }
        public string MailFrom { get; set; }
        public string MailSubject { get; set; }

        public override void Initialize(string name, NameValueCollection config)
        {
            base.Initialize(name, config);

            // Settings left out become empty strings, and an empty sender or recipient makes the
            // send throw, so every Log call then fails.
            this.MailTo = config.GetValueOrDefault(MailToPropertyName, String.Empty);
            this.MailFrom = config.GetValueOrDefault(MailFromPropertyName, String.Empty);
            this.MailSubject = config.GetValueOrDefault(MailSubjectPropertyName, String.Empty);
        }

        /// <summary>
        /// Writes the specified message to the log.
        /// </summary>
        /// <param name="type">The type.</param>
        /// <param name="message">The message.</param>
        public override void Log(LogType type, string message)
        {
            var emailSender = new EmailSender();
            emailSender.MailTo = this.MailTo;
            emailSender.MailFrom = this.MailFrom;
            emailSender.MailSubject = this.MailSubject;
            emailSender.MailBody = this.FormatMessage(type, message);
            emailSender.Send();
        }
    }
}
