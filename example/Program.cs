/*
 * Sends one HTML message through a MailSender, then prints the status text left in
 * smtp_error_message and writes it to example.log.
 */
using System;
using sendingemail.core;

namespace example
{
    public class Program
    {
        public static void Main()
        {
            MailSender sender = new MailSender();
            sender.mail.mail_info.smtp_body = "<h1>Hello</h1><p>This message was sent by sendingemail.core.</p>";
            sender.Send();

            Console.WriteLine(sender.mail.mail_info.smtp_error_message);
            Logger.Log("example.log", sender.mail.mail_info.smtp_error_message);
        }
    }
}
