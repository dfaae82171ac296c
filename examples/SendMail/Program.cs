using System;
using Pelbenor.Mailing;

namespace SendMail
{
    /// <summary>
    /// Arguments: provider, fallback provider, sender, recipients, subject, body, cc, bcc,
    /// isBodyHTML (true/false), files (';'-separated, may be empty).
    /// </summary>
    class Program
    {
        static int Main(string[] args)
        {
            if (args.Length != 10)
            {
                Console.WriteLine("Usage: SendMail provider fallbackProvider sender recipients subject body cc bcc isBodyHTML files");
                return 1;
            }
            MailService service = new MailService();
            service.SetProviderByString(args[0]);
            service.SetFallBackProviderByString(args[1]);

            bool sent = service.SendMail(args[2], args[3], args[4], args[5], args[6], args[7], bool.Parse(args[8]), args[9]);
            Console.WriteLine("Sent: " + sent);
            Console.WriteLine("LastErrorMessage: " + service.LastErrorMessage);
            return sent ? 0 : 1;
        }
    }
}
