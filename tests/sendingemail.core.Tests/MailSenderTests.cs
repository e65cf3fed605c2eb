/*
 * Tests MailSender against appSettings written into the test host's exe config file. The delivery
 * tests also use a netDumbster SMTP server on a local port. Configure must run before each
 * MailSender is built, because it saves the settings and refreshes the section that the sender's
 * values are expected to come from. Each send test runs once with an empty connection type and
 * once with MailBee, and checks the status text that each path leaves in smtp_error_message.
 */
using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using netDumbster.smtp;
using sendingemail.core;
using Xunit;

namespace sendingemail.core.Tests
{
    // One class, so that the tests, which share the appSettings file, run one at a time.
    public class MailSenderTests
    {
        private static MailSender Configure(string port, string connectionType)
        {
            System.Configuration.Configuration config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            var settings = new[]
            {
                ("smtp_SSL", "false"), ("smtp_chk_auth", "false"), ("smtp_server", "127.0.0.1"), ("smtp_port", port),
                ("smtp_auth_id", ""), ("smtp_auth_pwd", ""), ("smtp_sender", "sender@example.com"),
                ("smtp_receiver", "one@example.com;two@example.com"), ("smtp_cc", "cc@example.com"),
                ("smtp_subject", "Report"), ("smtp_connection_type", connectionType)
            };
            foreach (var (key, value) in settings)
            {
                // Removing each key first means every run starts from exactly these values,
                // whatever an earlier test saved.
                config.AppSettings.Settings.Remove(key);
                config.AppSettings.Settings.Add(key, value);
            }
            config.Save();
            // Without the refresh, ConfigurationManager would keep serving its cached appSettings,
            // and the MailSender built next would not see the values just saved.
            ConfigurationManager.RefreshSection("appSettings");

            MailSender sender = new MailSender();
            sender.mail.mail_info.smtp_body = "<b>Hello</b>";
            return sender;
        }

        private static string FreePort()
        {
            // Port 0 lets the OS pick an unused port. The listener is stopped before the number is
            // returned, so nothing listens there and a connection attempt should fail.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port.ToString();
        }

        [Fact]
        public void LoadFillsEmptyPortAndConnectionType()
        {
            // With port and connection type both empty, the sender is expected to fall back to 25
            // and System.Net.Mail, while the receiver string stays as saved, semicolons included.
            MailSender sender = Configure("", "");

            Assert.Equal("25", sender.mail.mail_info.smtp_port);
            Assert.Equal("System.Net.Mail", sender.mail.mail_info.smtp_connection_type);
            Assert.Equal("one@example.com;two@example.com", sender.mail.mail_info.smtp_receiver);
        }

        [Theory]
        [InlineData("", "Send success!")]
        [InlineData("MailBee", "send success !")]
        public void SendDeliversToEveryRecipient(string connectionType, string result)
        {
            using SimpleSmtpServer server = SimpleSmtpServer.Start();
            // netDumbster picks its own port, so that number is written into smtp_port before the
            // sender is built.
            MailSender sender = Configure(server.Configuration.Port.ToString(), connectionType);
            // Bcc is set directly on mail_info after construction, not through appSettings.
            sender.mail.mail_info.smtp_bcc = "bcc@example.com";

            sender.Send();

            Assert.Equal(result, sender.mail.mail_info.smtp_error_message);
            // Exactly one message must arrive, even though it goes to four recipients.
            SmtpMessage message = Assert.Single(server.ReceivedEmail);
            Assert.Equal("sender@example.com", message.FromAddress.ToString());
            Assert.Equal(new[] { "one@example.com", "two@example.com", "cc@example.com", "bcc@example.com" },
                message.ToAddresses.Concat(message.CcAddresses).Concat(message.BccAddresses).Select(a => a.ToString()));
            Assert.Equal("Report", message.Headers["Subject"]);
            Assert.Contains("Content-Type: text/html", message.Data);
            Assert.Contains("<b>Hello</b>", message.MessageParts[0].BodyData);
        }

        [Theory]
        [InlineData("", "Reason: Either mail server is down")]
        [InlineData("MailBee", "send failed: MailBeeException occurred, ")]
        public void FailedSendReturnsFalseWithReason(string connectionType, string reason)
        {
            // A port with no listener makes both connection types fail, which exercises their
            // different failure texts.
            MailSender sender = Configure(FreePort(), connectionType);

            sender.Send();

            Assert.Contains(reason, sender.mail.mail_info.smtp_error_message);
            // Calling mail.Send directly is expected to report the failure by returning false.
            Assert.False(sender.mail.Send());
        }

        [Fact]
        public void LogAppendsOneLinePerCall()
        {
            // A GUID name ensures the file does not exist yet, so the lines read back come only
            // from these two calls.
            string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".log");

            Logger.Log(file, "first");
            Logger.Log(file, "second");

            Assert.Equal(new[] { "first", "second" }, File.ReadAllLines(file));
            File.Delete(file);
        }
    }
}
