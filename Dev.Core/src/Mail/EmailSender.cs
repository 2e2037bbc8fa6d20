/*
 * Sends one HTML email over SMTP. The constructor seeds server, user, password and SSL flag from
 * application settings. Callers then set addresses, subject, body and an optional attachment
 * before calling Send, which builds the message and sends it synchronously.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Mail;
using System.Configuration;

namespace Dev.Core.Mail
{
    /// <summary>
    /// The class provides methods and properties to send Email.
    /// </summary>
    public class EmailSender
    {
        public string MailTo { get; set; }
        public string MailFrom { get; set; }
        public string MailSubject { get; set; }
        public string MailBody { get; set; }
        public Stream AttachmentFile { get; set; }
        public string AttachmentFileName { get; set; }

        public string SmtpServer { get; set; }
        public string SmtpUsername { get; set; }
        public string SmtpUserPassword { get; set; }
        public string MailBcc { get; set; }
        public string MailCc { get; set; }
        public bool EnableSsl { get; set; }

        public EmailSender()
        {
            this.SmtpServer = ConfigurationManager.AppSettings["SmtpServer"];
            this.SmtpUsername = ConfigurationManager.AppSettings["SmtpUserName"];
            this.SmtpUserPassword = ConfigurationManager.AppSettings["SmtpPassword"];

            bool enableSsl;
            // A missing or unparsable setting leaves enableSsl false, so SSL stays off unless the
            // value parses as true. The key is spelled as the other SMTP settings, or as C names it.
            Boolean.TryParse(ConfigurationManager.AppSettings["SmtpEnableSsl"] ?? ConfigurationManager.AppSettings[C.ApplicationSettings.SmtpEnableSsl], out enableSsl);
            this.EnableSsl = enableSsl;
        }

        public void Send()
        {
            // MailFrom and MailTo must be non-empty addresses or the MailMessage constructor
            // throws; MailTo may list several addresses separated by commas.
            using (var message = new MailMessage(this.MailFrom, this.MailTo))
            {
                message.IsBodyHtml = true;
                message.Body = this.MailBody;
                message.Subject = this.MailSubject;

                if (!String.IsNullOrEmpty(this.MailCc))
                {
                    message.CC.Add(this.MailCc);
                }
                if (!String.IsNullOrEmpty(this.MailBcc))
                {
                    message.Bcc.Add(this.MailBcc);
                }
                if (this.AttachmentFile != null)
                {
                    // The attachment reads from the caller's stream when the message is sent, so
                    // the stream must still be open and positioned at the data when Send runs.
                    message.Attachments.Add(new Attachment(this.AttachmentFile, this.AttachmentFileName));
                }

                using (var client = new SmtpClient(this.SmtpServer))
                {
                    // Credentials are always set from the stored user name and password, even when
                    // those settings are absent.
                    client.Credentials = new NetworkCredential(this.SmtpUsername, this.SmtpUserPassword);
                    client.EnableSsl = this.EnableSsl;

                    client.Send(message);
                }
            }
        }
    }
}
