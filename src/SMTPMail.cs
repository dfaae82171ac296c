/*
 * Sends a MailMessage over SMTP using the server, port, SSL flag and credentials from
 * DefaultValues, returning false with the error in LastResponse when sending throws.
 */
using System;
using System.Net;
using System.Net.Mail;

namespace Pelbenor.Mailing
{
    internal class SMTPMail : IEmailProvider
    {
        public SMTPMail()
        {

        }
        private string _lastResponse;
        public string LastResponse
        {
            get
            {
                return _lastResponse;
            }
        }


        public bool SendEmail(System.Net.Mail.MailMessage mail)
        {

            try
            {
                using SmtpClient smtpClient = new SmtpClient(DefaultValues.SMTPServer, DefaultValues.Port);
                smtpClient.EnableSsl = DefaultValues.SMTPEnableSsl;
                smtpClient.UseDefaultCredentials = false;
                // The login is the ElasticMailUsrName and ElasticAPIKey pair, the same credentials
                // the ElasticEmail provider posts.
                smtpClient.Credentials = new NetworkCredential(DefaultValues.ElasticMailUsrName, DefaultValues.ElasticAPIKey);
                smtpClient.Send(mail);
                return true;
            }
            catch (Exception ex)
            {
                _lastResponse = "SendEmail failed: " + ex.Message;
                Mailing.Logger.LogError(ex, new System.Diagnostics.StackFrame());
                // Returning false rather than throwing lets MailService move on to its fallback
                // provider.
                return false;

            }

        }
    }
}
