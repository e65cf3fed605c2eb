/*
 * Sends one email whose settings come from application configuration, through either the MailBee
 * library or System.Net.Mail. MailSender's constructor fills a parameters object from appSettings
 * via SendMail.Load. Its Send then swaps in the subclass picked by smtp_connection_type, hands
 * that subclass the same parameters object and calls its Send. Each sender copies the fields into
 * its library's message and client, sends, and writes the outcome text into smtp_error_message
 * while returning true or false. Logger is independent and appends a line to a text file.
 */
using System;
using System.Net;
using MailBee;
using MailBee.SmtpMail;
using System.Net.Mail;
using System.Configuration;
using MailBee.Security;

namespace sendingemail.core
{
    public class Logger
    {
        /// <summary>
        /// Opens the file in append mode, so a missing file is created and each call adds one line
        /// after the existing content; the writer is closed before returning.
        /// </summary>
        public static void Log(string file, string text)
        {
            System.IO.StreamWriter sw = new System.IO.StreamWriter(file, true);
            sw.WriteLine(text);
            sw.Close();
        }
    }

    public class MailSender
    {
        /// <summary>
        /// Holds the loaded settings after construction; after Send it refers to the subclass
        /// instance that did the sending, whose mail_info carries the result text.
        /// </summary>
        public SendMail mail { get; set; }
        
        public MailSender()
        {
            mail = new SendMail();

            mail.Load();
        }
        
        /// <summary>
        /// Callers can set smtp_body, smtp_bcc and other fields on mail.mail_info between
        /// construction and Send, because the same parameters object is carried over to the sender.
        /// </summary>
        public void Send() 
        {
            // The parameters are saved first because replacing mail below creates a new SendMail
            // whose constructor makes an empty parameters object.
            parameters p = mail.mail_info;

            // Only the exact, case-sensitive value MailBee chooses the MailBee path; any other
            // value, including the System.Net.Mail default set by Load, uses SendMailBySysnet.
            if (mail.mail_info.smtp_connection_type == "MailBee")
                mail = new SendMailByMailBee();
            else
                mail = new SendMailBySysnet();

            mail.mail_info = p;

            // The true or false result is discarded, so success or failure is visible only through
            // mail.mail_info.smtp_error_message.
            mail.Send();
        }
    }

    public class SendMail
    {
        public SendMail()
        {
            mail_info = new parameters();
        }

        public parameters mail_info { get; set; }

        /// <summary>
        /// The base version sends nothing and reports success; the two subclasses override it.
        /// </summary>
        public virtual bool Send() { return true; }

        /// <summary>
        /// Every key read here must exist in appSettings, since ToString is called on each
        /// looked-up value. smtp_body, smtp_bcc and smtp_sender_name are not loaded and stay null
        /// unless set later.
        /// </summary>
        public void Load()
        {
            // Convert.ToBoolean accepts only true or false text, ignoring case; any other value
            // throws FormatException.
            mail_info.smtp_SSL = Convert.ToBoolean(ConfigurationManager.AppSettings["smtp_SSL"].ToString());
            mail_info.smtp_is_auth = Convert.ToBoolean(ConfigurationManager.AppSettings["smtp_chk_auth"].ToString());
            mail_info.smtp_server = ConfigurationManager.AppSettings["smtp_server"].ToString();
            // An empty port becomes 25, so the System.Net path always sets an explicit port when
            // Load filled the settings.
            mail_info.smtp_port = ConfigurationManager.AppSettings["smtp_port"].ToString() == "" ? "25" : ConfigurationManager.AppSettings["smtp_port"].ToString();
            mail_info.smtp_auth_id = ConfigurationManager.AppSettings["smtp_auth_id"].ToString();
            mail_info.smtp_auth_password = ConfigurationManager.AppSettings["smtp_auth_pwd"].ToString();
            mail_info.smtp_sender = ConfigurationManager.AppSettings["smtp_sender"].ToString();
            mail_info.smtp_receiver = ConfigurationManager.AppSettings["smtp_receiver"].ToString();
            mail_info.smtp_cc = ConfigurationManager.AppSettings["smtp_cc"].ToString();
            mail_info.smtp_subject = ConfigurationManager.AppSettings["smtp_subject"].ToString();
            mail_info.smtp_connection_type = ConfigurationManager.AppSettings["smtp_connection_type"].ToString() == "" ? "System.Net.Mail" : ConfigurationManager.AppSettings["smtp_connection_type"].ToString();
        }
    }

    /// <summary>
    /// Plain settings holder shared by reference between MailSender and whichever sender runs;
    /// smtp_error_message is the only field the senders write.
    /// </summary>
    public class parameters
    {
        public string  smtp_server { get; set; }
        public string smtp_port { get; set; }
        public string smtp_auth_id { get; set; }
        public string smtp_auth_password { get; set; }
        public string smtp_sender_name { get; set; }
        public string smtp_sender { get; set; }
        public string smtp_receiver { get; set; }
        public string smtp_subject { get; set; }
        public string smtp_body { get; set; }
       
        public string smtp_cc { get; set; }
        public string smtp_bcc { get; set; }

        public string smtp_error_message { get; set; }
        public bool smtp_is_auth { get; set; }
        public bool smtp_SSL { get; set; }
        public string smtp_connection_type { get; set; }
    }

    public class SendMailByMailBee : SendMail
    {
        public override bool Send()
        {
            Smtp smtp = new Smtp();
            smtp.Log.MemoryLog = false;
            smtp.Log.Enabled = false;
            SmtpServer oServer = new SmtpServer(mail_info.smtp_server);
            // Convert.ToInt32 throws on a non-numeric port such as 25a, before any connection is
            // attempted.
            oServer.Port = Convert.ToInt32(mail_info.smtp_port);

            // Credentials are attached only when authentication is enabled; otherwise the server
            // is contacted without them.
            if (mail_info.smtp_is_auth)
            {
                oServer.AccountName = mail_info.smtp_auth_id;
                oServer.Password = mail_info.smtp_auth_password;
                oServer.AuthMethods = (AuthenticationMethods)2047;
            }

            // TLS is negotiated through STARTTLS when the server offers it, independent of
            // smtp_SSL.
            oServer.SslMode = SslStartupMode.UseStartTlsIfSupported;

            smtp.SmtpServers.Add(oServer);

            smtp.Message.From.AsString = mail_info.smtp_sender;
            smtp.Message.To.AsString = mail_info.smtp_receiver;
            smtp.Message.Cc.AsString = mail_info.smtp_cc;
            smtp.Message.Bcc.AsString = mail_info.smtp_bcc;
            smtp.Message.Subject = mail_info.smtp_subject;
            smtp.Message.BodyHtmlText = mail_info.smtp_body;

            try
            {
                smtp.Send();
                mail_info.smtp_error_message = "send success !";
            }
            catch (MailBeeException err)
            {
                // Closes a connection left open by a failure mid-session before the error text is
                // composed.
                if (smtp != null && smtp.IsConnected)
                {
                    smtp.Disconnect();
                }

                mail_info.smtp_error_message = "send failed: ";
                mail_info.smtp_error_message = mail_info.smtp_error_message 
                                   + err.GetType().Name + " occurred, " 
                                   + err.Message 
                                   + smtp.Log;
                return false;
            }

            return true;
        }
    }

    public class SendMailBySysnet : SendMail
    {
        /// <summary>
        /// Uses C# using declarations, so the message and client are disposed when the method
        /// returns, on both the success and failure paths.
        /// </summary>
        public override bool Send()
        {
            using MailMessage oMail = new MailMessage();
            oMail.From = new MailAddress(mail_info.smtp_sender);
            oMail.Body = mail_info.smtp_body;
            oMail.Subject = mail_info.smtp_subject;
           
            if(!string.IsNullOrEmpty(mail_info.smtp_receiver))
                oMail.To.Add(mail_info.smtp_receiver.Replace(";",","));

            if (!string.IsNullOrEmpty(mail_info.smtp_cc))
               oMail.CC.Add(mail_info.smtp_cc.Replace(";", ","));

            if (!string.IsNullOrEmpty(mail_info.smtp_bcc))
                oMail.Bcc.Add(mail_info.smtp_bcc.Replace(";", ","));
          
            oMail.IsBodyHtml = true;

            using SmtpClient oSend = new SmtpClient(mail_info.smtp_server);
            
            // An empty port leaves the SmtpClient default in place.
            if (!string.IsNullOrEmpty(mail_info.smtp_port))
            oSend.Port = Convert.ToInt32(mail_info.smtp_port);
            
            if (mail_info.smtp_SSL)
                oSend.EnableSsl = true;

            // Default credentials are switched off so that only the configured account and
            // password are sent.
            if (mail_info.smtp_is_auth)
            {
                NetworkCredential mailAuthentication = new NetworkCredential(mail_info.smtp_auth_id, mail_info.smtp_auth_password);
                oSend.UseDefaultCredentials = false;
                oSend.DeliveryMethod = SmtpDeliveryMethod.Network;
                oSend.Credentials = mailAuthentication;
            }

            using (Attachment oAttachment = null)
            {
                try
                {
                    oSend.Send(oMail);
                    mail_info.smtp_error_message = "Send success!";
                }
                catch (Exception exp)
                {
                    mail_info.smtp_error_message = "Mail message cannot be sent!" + Environment.NewLine;

                    // Only this exact message text gets the server-or-settings hint; other
                    // failures get a generic line, and both then have the exception message
                    // appended.
                    if (exp.Message == "Failure sending mail.")
                        mail_info.smtp_error_message += "Reason: Either mail server is down or invalid server setting, please check with IT Administrator.";
                    else
                        mail_info.smtp_error_message += "Send failed. ";

                    mail_info.smtp_error_message = mail_info.smtp_error_message 
                       + Environment.NewLine 
                       + "exp.Message: " + exp.Message + " ";

                    return false;
                }
            }
                return true;
        }
    }
}
