using System;
using System.IO;
using Pelbenor.Mailing.Providers;
namespace Pelbenor.Mailing
{
    public static class ExtensionMethods
    {
        /// <summary>
        /// An Unspecified provider resolves first to fallbackProvider, then to
        /// DefaultValues.Provider. The value may therefore be ElasticEmail, SMTP or Outlook.
        /// MailGun gives Providers.MailGun, whose SendEmail throws; any value outside the enum returns null.
        /// </summary>
        internal static IEmailProvider GetProviderInstance(this EmailProvider provider, EmailProvider fallbackProvider = EmailProvider.Unspecified)
        {
            //provider no specified, use fallback or default.
            EmailProvider p = provider;
            if (p == EmailProvider.Unspecified) p = fallbackProvider == EmailProvider.Unspecified ? DefaultValues.Provider : fallbackProvider;

            switch (p)
            {
                case EmailProvider.ElasticEmail:
                    return new ElasticEmail();
                case EmailProvider.SMTP:
                    return new SMTPMail();
                case EmailProvider.MailGun:
                    return new MailGun();
                case EmailProvider.Outlook:
                    return new Pelbenor.Mailing.PelbenorOutlook();
                default:
                    return null;
            }
        }


        /// <summary>
        /// Copies from the current position to the end of input; neither stream is flushed or
        /// closed here.
        /// </summary>
        public static void CopyTo(this Stream input, Stream output)
        {
            byte[] buffer = new byte[16 * 1024]; // Fairly arbitrary size
            int bytesRead;

            while ((bytesRead = input.Read(buffer, 0, buffer.Length)) > 0)
            {
                output.Write(buffer, 0, bytesRead);
            }
        }
    }
}
