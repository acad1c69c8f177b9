/*
 * Sends one e-mail per execution over SMTP. InternalExecute resolves each property through
 * GetValue into the cache fields, and MailmessageMake builds the message from those fields.
 * SendSmtpSync then connects to the configured server and sends the message, blocking until it is
 * done. The fields are state shared between these steps, so they have to be filled before the
 * message is built or sent.
 */
using brarorio.jsonrpc.dsl.Core;
using Microsoft.Extensions.Logging;
using System;
using System.ComponentModel;
using System.Linq;
using System.Net;
using System.Net.Mail;
using System.Threading.Tasks;

namespace brarorio.jsonrpc.dsl.DSLComponents
{
    [Serializable]
    class DSLSmtp : DSLBaseActivity
    {
        #region Кэше переменные
        private string Server = string.Empty;
        private string User = string.Empty;
        private string Password = string.Empty;
        private string From = string.Empty;
        private string To = string.Empty;
        private string CC = string.Empty;
        private bool EnableSsl = false;
        private bool IsBodyHtml = false;
        private string Subject = string.Empty;
        private string Body = string.Empty;
        #endregion

        protected override void InternalExecute(DSLDataContext context)
        {
            // оценка переменных
            Server = GetValue(Properties["Server"].Value);
            User = GetValue(Properties["User"].Value);
            Password = GetValue(Properties["Password"].Value);
            From = GetValue(Properties["From"].Value);
            To = GetValue(Properties["To"].Value);
            CC = GetValue(Properties["Cc"].Value);
            // TryParse accepts only true or false in any letter case; any other text, including an
            // empty value, leaves the flag false.
            bool.TryParse(GetValue(Properties["EnableSsl"].Value), out EnableSsl);
            bool.TryParse(GetValue(Properties["IsBodyHtml"].Value), out IsBodyHtml);
            Subject = GetValue(Properties["Subject"].Value);
            Body = GetValue(Properties["Body"].Value);

            // отправка сообщения
            MailMessage m = MailmessageMake();
            SendSmtpSync(m);
        }

        /// <summary>
        /// Logs a cancelled send, rethrows a send error as a new Exception carrying the error's
        /// text, and then logs the message as sent.
        /// </summary>
        private void SendCompletedCallback(object sender, AsyncCompletedEventArgs e)
        {
            string sFrom = "";
            if (e.Cancelled)
            {
                logger?.LogDebug("[{0}] Send canceled.", sFrom);
            }
            if (e.Error != null)
            {
                throw new Exception(e.Error.ToString());
            }
            logger?.LogDebug("Message sent.");
        }

        private MailMessage MailmessageMake()
        {
            // An empty From makes the MailAddress constructor throw, so a sender is required.
            MailAddress from = new MailAddress(From);

            // Recipient address
            var sarrTo = !String.IsNullOrEmpty(To) ? To.Split(',') : new string[] { };
            // To and Cc are comma-separated lists, so a value with one comma adds two recipients;
            // an empty value gives an empty array instead of a single empty entry that Add would
            // reject.
            var sarrCC = !String.IsNullOrEmpty(CC) ? CC.Split(',') : new string[] { };

            // Set destinations for the e-mail message.
            // Specify the message content.
            MailMessage message = new MailMessage();
            message.From = from;
            foreach (var address in sarrTo)
            {
                message.To.Add(address);
            }
            foreach (var address in sarrCC)
            {
                message.CC.Add(address);
            }

            message.Subject = Subject;
            message.Body = Body;
            message.IsBodyHtml = IsBodyHtml;

            return message;
        }

        /// <summary>
        /// Uses the same client setup as SendSmtpSync but awaits SendMailAsync, so the using
        /// declaration disposes the client only after the awaited send finishes.
        /// </summary>
        private async System.Threading.Tasks.Task SendSmtpAsync(MailMessage m)
        {
            // smtp client work
            string[] arr = Server.Split(':');
            using SmtpClient smtp = new SmtpClient(arr[0], arr.Length > 1 ? int.Parse(arr[1]) : 25);
            smtp.SendCompleted += new SendCompletedEventHandler(SendCompletedCallback);
            smtp.Credentials = new NetworkCredential(User, Password);
            smtp.EnableSsl = EnableSsl;
            await smtp.SendMailAsync(m);
        }
        /// <summary>
        /// Server may carry a port after a colon: "host:587" connects to host on port 587, a bare
        /// host uses port 25, and a non-numeric port makes int.Parse throw.
        /// </summary>
        private void SendSmtpSync(MailMessage m)
        {
            // smtp client work
            string[] arr = Server.Split(':');
            using SmtpClient smtp = new SmtpClient(arr[0], arr.Length > 1 ? int.Parse(arr[1]) : 25);
            smtp.SendCompleted += new SendCompletedEventHandler(SendCompletedCallback);
            smtp.Credentials = new NetworkCredential(User, Password);
            smtp.EnableSsl = EnableSsl;
            smtp.Send(m);
        }

    }
}
