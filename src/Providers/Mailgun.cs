/*
 * Provider chosen for EmailProvider.MailGun; both members throw NotSupportedException, which
 * MailService catches as a failure without trying the fallback.
 */
using System;
using System.Net.Mail;
namespace Pelbenor.Mailing.Providers
{
    class MailGun : IEmailProvider
    {
        public string LastResponse
        {
            get { throw new NotSupportedException("MailGun provider is not supported"); }
        }

        public bool SendEmail(MailMessage message)
        {
            throw new NotSupportedException("MailGun provider is not supported");
        }
    }
}
