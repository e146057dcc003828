// Stand-in for the Chilkat mail component (MailMan, Email), which can't be had here.
// It hands the work on to MimeKit and MailKit. UnlockComponent accepts no key.
using System;
using System.Collections.Generic;
using MailKit.Net.Smtp;
using MailKit.Security;
using MimeKit;
using Stubs;

namespace Chilkat
{
    public class Email
    {
        private readonly BodyBuilder body = new BodyBuilder();
        private readonly InternetAddressList to = new InternetAddressList(), cc = new InternetAddressList(), bcc = new InternetAddressList();

        public string Subject { get; set; }
        public string From { get; set; }
        public string FromName { get; set; }

        /// <summary>
        /// The unlock code is ignored and the answer is only StubLicence.Unlocked, unlike Chilkat,
        /// which checks the code it is given.
        /// </summary>
        public bool UnlockComponent(string unlockCode) { return StubLicence.Unlocked; }

        public void SetHtmlBody(string html) { body.HtmlBody = html; }

        public void AddMultipleTo(string list) { to.AddRange(InternetAddressList.Parse(list)); }
        public void AddMultipleCC(string list) { cc.AddRange(InternetAddressList.Parse(list)); }
        public void AddMultipleBcc(string list) { bcc.AddRange(InternetAddressList.Parse(list)); }

        public void AddFileAttachment(string path) { body.Attachments.Add(path); }

        /// <summary>Adds the file as a related part and returns its content id.</summary>
        public string AddRelatedFile(string path)
        {
            MimeEntity part = body.LinkedResources.Add(path);
            part.ContentId = MimeKit.Utils.MimeUtils.GenerateMessageId();
            return part.ContentId;
        }

        internal MimeMessage ToMimeMessage()
        {
            MimeMessage message = new MimeMessage();
            if (!string.IsNullOrEmpty(From))
            {
                MailboxAddress from = MailboxAddress.Parse(From);
                from.Name = FromName;
                message.From.Add(from);
            }
            message.To.AddRange(to);
            message.Cc.AddRange(cc);
            message.Bcc.AddRange(bcc);
            message.Subject = Subject ?? "";
            message.Body = body.ToMessageBody();
            return message;
        }
    }

    public class MailMan
    {
        public string SmtpHost { get; set; }
        public int SmtpPort { get; set; }
        public bool SmtpSsl { get; set; }
        public string SmtpUsername { get; set; }
        public string SmtpPassword { get; set; }

        public bool UnlockComponent(string unlockCode) { return StubLicence.Unlocked; }

        /// <summary>Sends over SMTP; false when not licensed or when the send fails.</summary>
        public bool SendEmail(Email email)
        {
            if (!StubLicence.Unlocked) return false;
            try
            {
                using (SmtpClient client = new SmtpClient())
                {
                    client.Connect(SmtpHost, SmtpPort, SmtpSsl ? SecureSocketOptions.SslOnConnect : SecureSocketOptions.None);
                    if (!string.IsNullOrEmpty(SmtpUsername)) client.Authenticate(SmtpUsername, SmtpPassword ?? "");
                    client.Send(email.ToMimeMessage());
                    client.Disconnect(true);
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
