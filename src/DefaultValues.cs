/*
 * Supplies the fixed settings the mail code relies on: sender name and address, default subject,
 * SMTP port, the credentials SMTPMail and ElasticEmail send, and which provider MailService tries
 * first and which after a failure. Only three getters depend on the environment, and because they
 * read it on every access, a changed variable takes effect on the next send.
 */
using System;

namespace Pelbenor.Mailing
{
    /// <summary>
    /// Central defaults read by MailService, SMTPMail and ElasticEmail; none has a setter. SMTPServer,
    /// ElasticAPIAddress and SMTPEnableSsl read MAILING_SMTP_SERVER, MAILING_ELASTIC_API and
    /// MAILING_SMTP_SSL on each call, when set; every other value is fixed at compile time.
    /// </summary>
    internal static class DefaultValues
    {
        public static int Port
        {
            get
            {
                return _port;
            }
        }
        /// <summary>
        /// The ?? only replaces a missing variable; one set to an empty string is returned as
        /// empty.
        /// </summary>
        public static string SMTPServer { get { return Environment.GetEnvironmentVariable("MAILING_SMTP_SERVER") ?? _smtpServer; } }
        /// <summary>
        /// Only the exact text "false" turns SSL off; unset, "False" or "0" all leave it on.
        /// </summary>
        public static bool SMTPEnableSsl { get { return Environment.GetEnvironmentVariable("MAILING_SMTP_SSL") != "false"; } }
        public static string ElasticAPIAddress { get { return Environment.GetEnvironmentVariable("MAILING_ELASTIC_API") ?? _elasticAPIAddress; } }
        public static string ElasticMailUsrName { get { return _elasticUsrName; } }
        public static string ElasticAPIKey { get { return _elasticAPIKey; } }
        public static string From { get { return _defaultFrom; } }
        public static string FromAddress { get { return _defaultFromAdress; } }
        public static string Subject { get { return _subject; } }

        public static string MailGunAPIKey { get { return _mailGunAPIKey; } }
        /// <summary>
        /// Provider is what an Unspecified choice resolves to when no fallback is given;
        /// FallbackProvider is what MailService retries with when FallbackProviderType is
        /// Unspecified.
        /// </summary>
        public static EmailProvider Provider { get { return _defaultProvider; } }
        public static EmailProvider FallbackProvider { get { return _defaultFallbackProvider; } }
       

        static int _port = 2525;
        static string _subject = "(Mangler emne)";
        static string _defaultFrom = "Example Software";
        static string _defaultFromAdress = "mailer@sender.example";
        static string _smtpServer = "smtp.elasticemail.com";
        static string _elasticAPIAddress = "https://api.elasticemail.com";
        static string _elasticUsrName = "account@company.example";
        static string _elasticAPIKey = "YOUR_ELASTIC_API_KEY";
        static string _mailGunAPIKey = "YOUR_MAILGUN_API_KEY";
        static EmailProvider _defaultProvider = EmailProvider.SMTP;
        static EmailProvider _defaultFallbackProvider = EmailProvider.ElasticEmail;
    }
}
