// Stand-in for Quiksoft EasyMail (Parse, POP3, SSL), which can't be had here.
// It hands the work on to MailKit (POP3) and MimeKit (parsing). License.Key accepts no key.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MailKit.Net.Pop3;
using MailKit.Security;
using MimeKit;
using Stubs;

namespace Quiksoft.EasyMail.SSL
{
    /// <summary>
    /// A key that is set is discarded and reading it gives null, unlike EasyMail, where a set key
    /// licenses the component; here only StubLicence.Unlocked does.
    /// </summary>
    public static class License { public static string Key { get { return null; } set { } } }

    public interface ISSLInterface { }

    public class SSL
    {
        private class Layer : ISSLInterface { }
        public ISSLInterface GetInterface() { return new Layer(); }
    }
}

namespace Quiksoft.EasyMail.POP3
{
    public static class License { public static string Key { get { return null; } set { } } }

    public enum AuthMode { Plain, APOP }

    public class POP3
    {
        private readonly Pop3Client client = new Pop3Client();

        public void Connect(string host, int port) { Open(host, port, SecureSocketOptions.None); }

        /// <summary>Connects with TLS from the start.</summary>
        public void Connect(string host, int port, Quiksoft.EasyMail.SSL.ISSLInterface ssl) { Open(host, port, SecureSocketOptions.SslOnConnect); }

        private void Open(string host, int port, SecureSocketOptions options)
        {
            StubLicence.Check();
            client.Connect(host, port, options);
        }

        public void Login(string user, string password, AuthMode mode)
        {
            if (mode == AuthMode.APOP)
            {
                client.AuthenticationMechanisms.Clear();
                client.Capabilities &= ~Pop3Capabilities.User;
            }
            client.Authenticate(user, password);
        }

        public int GetMessageCount() { return client.GetMessageCount(); }

        public void DownloadMessage(int number, Stream stream) { client.GetMessage(number - 1).WriteTo(stream); }

        public void DeleteMessage(int number) { client.DeleteMessage(number - 1); }

        public void Disconnect() { client.Disconnect(true); }
    }
}

namespace Quiksoft.EasyMail.Parse
{
    public static class License { public static string Key { get { return null; } set { } } }

    public enum BodyPartFormat { TEXT, HTML }

    public class Address
    {
        public string EmailAddress { get; internal set; }
        public string Name { get; internal set; }
    }

    /// <summary>A list of addresses, enumerable and also a cursor (From.MoveNext(), From.Current).</summary>
    public class AddressList : IEnumerable
    {
        private readonly List<Address> items;
        private int position = -1;

        internal AddressList(InternetAddressList list)
        {
            items = list.Mailboxes.Select(m => new Address { EmailAddress = m.Address, Name = m.Name }).ToList();
        }

        public bool MoveNext() { return ++position < items.Count; }
        public object Current { get { return items[position]; } }
        public IEnumerator GetEnumerator() { return items.GetEnumerator(); }
    }

    public class MailDate
    {
        public DateTime Date { get; internal set; }
    }

    public class BodyPart
    {
        public BodyPartFormat Format { get; internal set; }
        public string BodyText { get; internal set; }
    }

    public class BodyPartCollection : IEnumerable
    {
        internal readonly List<BodyPart> items = new List<BodyPart>();

        /// <summary>The first body part of that format, or null.</summary>
        public BodyPart GetBodyPart(BodyPartFormat format) { return items.FirstOrDefault(b => b.Format == format); }
        public IEnumerator GetEnumerator() { return items.GetEnumerator(); }
    }

    public class Attachment
    {
        private readonly MimePart part;
        internal Attachment(MimePart part) { this.part = part; }

        public string Filename { get { return part.FileName; } }

        public void Save(string path, bool overwrite)
        {
            using (FileStream file = new FileStream(path, overwrite ? FileMode.Create : FileMode.CreateNew))
                part.Content.DecodeTo(file);
        }
    }

    public class EmailMessage
    {
        private readonly MimeMessage message;

        public EmailMessage(Stream stream)
        {
            message = MimeMessage.Load(stream);
            From = new AddressList(message.From);
            foreach (TextPart text in message.BodyParts.OfType<TextPart>().Where(t => !t.IsAttachment))
                if (text.IsHtml || text.IsPlain)
                    BodyParts.items.Add(new BodyPart { Format = text.IsHtml ? BodyPartFormat.HTML : BodyPartFormat.TEXT, BodyText = text.Text });
        }

        public string Subject { get { return message.Subject; } }
        public AddressList From { get; }
        public AddressList To { get { return new AddressList(message.To); } }
        public AddressList CC { get { return new AddressList(message.Cc); } }
        public AddressList BCC { get { return new AddressList(message.Bcc); } }
        public MailDate Date { get { return new MailDate { Date = message.Date.LocalDateTime }; } }
        public BodyPartCollection BodyParts { get; } = new BodyPartCollection();
        public IEnumerable Attachments { get { return message.Attachments.OfType<MimePart>().Select(p => new Attachment(p)).ToList(); } }
    }
}
