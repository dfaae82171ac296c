// Starts the local replacement of the mail service; see MailServiceReplacement.cs.
using System;
using System.Threading;

namespace ElasticEmail
{
    class Program
    {
        static void Main()
        {
            using (MailServiceReplacement replacement = new MailServiceReplacement())
            {
                Console.WriteLine("Relay on 127.0.0.1:{0}, web API on {1}; runs until stopped.", MailServiceReplacement.RelayPort, MailServiceReplacement.ApiPrefix);
                Thread.Sleep(Timeout.Infinite);
            }
        }
    }
}
