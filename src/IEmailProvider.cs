using System.Linq;
using System.Net.Mail;

namespace Pelbenor.Mailing
{
    /// <summary>
    /// Provider types to send mail
    /// </summary>
    public enum EmailProvider
    {
        /// <summary>
        /// Unspecified is 0, so an unset field or property falls back to the defaults.
        /// </summary>
        Unspecified = 0,
        SMTP = 1,
        ElasticEmail = 2,
        MailGun = 3,
        Outlook = 4
    }



    /// <summary>
    /// SendEmail reports failure by returning false, but an implementation may still throw, as
    /// MailGun does.
    /// </summary>
    interface IEmailProvider
    {
        /// <summary>
        /// Gets the last email rasponse returned from the service. Can be used for debug purposes.
        /// </summary>
        /// <value>
        /// The last response.
        /// </value>
        string LastResponse { get; }
        /// <summary>
        /// Sends the email.
        /// </summary>
        /// <param name="message">The mailmessage</param>
        /// <returns>
        /// True if ok / false if error. Use LastResponse for debug data
        /// </returns>
        bool SendEmail(System.Net.Mail.MailMessage message);
    }
}
