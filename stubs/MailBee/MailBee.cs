// Stand-in for the MailBee.NET library, which NuGet does not serve: only the members that
// src/Sendingemailcore.cs calls. The SMTP work is handed on to MailKit.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using MailBee.Mime;
using MailBee.Security;
using MailKit;
using MailKit.Net.Smtp;
using MailKit.Security;
using MimeKit;

namespace MailBee
{
    public class MailBeeException : Exception
    {
        public MailBeeException(string message, Exception inner) : base(message, inner) { }
    }

    /// <summary>Any bit set allows a login by a mechanism the server offers.</summary>
    [Flags]
    public enum AuthenticationMethods
    {
        /// <summary>
        /// Only None is declared in this stub, unlike MailBee.NET, whose enum also names the
        /// separate login mechanisms as flags.
        /// </summary>
        None = 0
    }

    /// <summary>Keeps the SMTP conversation in memory when both flags are on; its text is the log.</summary>
    public class Logger
    {
        public bool Enabled { get; set; }
        public bool MemoryLog { get; set; }

        internal MemoryStream Memory { get; } = new MemoryStream();

        public override string ToString() { return Encoding.UTF8.GetString(Memory.ToArray()); }
    }
}

namespace MailBee.Security
{
    public enum SslStartupMode
    {
        Manual = 0,
        OnConnect = 1,
        UseStartTls = 2,
        UseStartTlsIfSupported = 3
    }
}

namespace MailBee.Mime
{
    /// <summary>One address, or a list separated by ',' or ';', as a raw string.</summary>
    public class EmailAddress
    {
        public string AsString { get; set; }

        internal IEnumerable<MailboxAddress> Parse()
        {
            return (AsString ?? "").Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(MailboxAddress.Parse);
        }
    }

    public class MailMessage
    {
        public EmailAddress From { get; } = new EmailAddress();
        public EmailAddress To { get; } = new EmailAddress();
        public EmailAddress Cc { get; } = new EmailAddress();
        public EmailAddress Bcc { get; } = new EmailAddress();
        public string Subject { get; set; }
        public string BodyHtmlText { get; set; }
    }
}

namespace MailBee.SmtpMail
{
    public class SmtpServer
    {
        public SmtpServer(string name) { Name = name; }

        public string Name { get; }
        public int Port { get; set; }
        public string AccountName { get; set; }
        public string Password { get; set; }
        public AuthenticationMethods AuthMethods { get; set; }
        public SslStartupMode SslMode { get; set; }
    }

    public class Smtp
    {
        private SmtpClient client;

        public Logger Log { get; } = new Logger();
        public List<SmtpServer> SmtpServers { get; } = new List<SmtpServer>();
        public MailMessage Message { get; } = new MailMessage();
        public bool IsConnected { get { return client != null && client.IsConnected; } }

        /// <summary>Connects to the first server, sends and disconnects; a failure leaves the connection as it is.</summary>
        public void Send()
        {
            try
            {
                SmtpServer server = SmtpServers[0];
                client = new SmtpClient(Log.Enabled && Log.MemoryLog ? new ProtocolLogger(Log.Memory, true) : new NullProtocolLogger());
                client.Connect(server.Name, server.Port, server.SslMode switch
                {
                    SslStartupMode.OnConnect => SecureSocketOptions.SslOnConnect,
                    SslStartupMode.UseStartTls => SecureSocketOptions.StartTls,
                    SslStartupMode.UseStartTlsIfSupported => SecureSocketOptions.StartTlsWhenAvailable,
                    _ => SecureSocketOptions.None
                });
                if (!string.IsNullOrEmpty(server.AccountName) && server.AuthMethods != AuthenticationMethods.None)
                    client.Authenticate(server.AccountName, server.Password);

                MimeMessage message = new MimeMessage();
                message.From.AddRange(Message.From.Parse());
                message.To.AddRange(Message.To.Parse());
                message.Cc.AddRange(Message.Cc.Parse());
                message.Bcc.AddRange(Message.Bcc.Parse());
                message.Subject = Message.Subject ?? "";
                message.Body = new TextPart("html") { Text = Message.BodyHtmlText ?? "" };
                client.Send(message);
                client.Disconnect(true);
            }
            catch (Exception err)
            {
                throw new MailBeeException(err.Message, err);
            }
        }

        public void Disconnect() { client.Disconnect(true); }
    }
}
