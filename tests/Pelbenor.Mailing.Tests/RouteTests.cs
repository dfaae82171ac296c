/*
 * Drives the relay and web API routes against one MailServiceReplacement shared through an xUnit
 * collection fixture, so its listeners start once and the mails of every test land in the same
 * Mails queue. Each test therefore gives its mail a subject or body of its own and picks it out
 * with Single. xUnit builds a new RouteTests for each test, so the constructor sets
 * MAILING_SMTP_SERVER, MAILING_ELASTIC_API and MAILING_SMTP_SSL again before every test, undoing
 * whatever the previous test changed.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Mail;
using System.Threading;
using System.Threading.Tasks;
using ElasticEmail;
using Xunit;

namespace Pelbenor.Mailing.Tests
{
    /// <summary>
    /// The name binds this definition to the Collection attribute on RouteTests; xUnit creates the
    /// fixture once for the collection and disposes it afterwards, which stops the relay and the
    /// HTTP listener.
    /// </summary>
    [CollectionDefinition("mail service replacement")]
    public class ReplacementCollection : ICollectionFixture<MailServiceReplacement>
    {
    }

    /// <summary>
    /// The relay and web API routes, pointed at the replacement on this machine.
    /// </summary>
    [Collection("mail service replacement")]
    public class RouteTests
    {
        private MailServiceReplacement _replacement;
        /// <summary>
        /// A new temporary directory for every test, since each test runs on a new instance.
        /// </summary>
        private string _dir = Directory.CreateTempSubdirectory().FullName;

        public RouteTests(MailServiceReplacement replacement)
        {
            _replacement = replacement;
            Environment.SetEnvironmentVariable("MAILING_SMTP_SERVER", "127.0.0.1");
            Environment.SetEnvironmentVariable("MAILING_ELASTIC_API", "http://127.0.0.1:8025");
            // The replacement's relay speaks no TLS.
            Environment.SetEnvironmentVariable("MAILING_SMTP_SSL", "false");
        }

        private string p_WriteFile(string name, int size)
        {
            string path = Path.Combine(_dir, name);
            // Bytes count 0, 1, 2 and wrap to 0 at 256 through the byte cast, so for 700 bytes a
            // truncated or shifted upload fails the byte comparison.
            File.WriteAllBytes(path, Enumerable.Range(0, size).Select(i => (byte)i).ToArray());
            return path;
        }

        private TakenMail p_Taken(string subject)
        {
            // Single throws when the subject was taken zero times or more than once, so a
            // duplicate send also fails the test.
            return _replacement.Mails.Single(m => m.Subject == subject);
        }

        [Fact]
        public void DefaultRouteSendsThroughRelayAndSkipsMissingFile()
        {
            string file = p_WriteFile("relay.bin", 700);

            // No provider is set, so the mail takes the default relay route; the second file does
            // not exist, and the send must still succeed with only relay.bin attached.
            Assert.True(new MailService().SendMail("from@sender.example", "one@to.example;two@to.example", "Default route", "Relay body", false, file + ";" + Path.Combine(_dir, "missing.txt")));

            TakenMail mail = p_Taken("Default route");
            Assert.Equal("relay", mail.Route);
            Assert.Equal("one@to.example;two@to.example", mail.To);
            Assert.Equal("Relay body", mail.Body);
            Assert.Equal("relay.bin", Assert.Single(mail.Attachments).Key);
            // The replacement decodes the MIME part back to bytes, so equality shows all 700 bytes
            // survived the transfer encoding.
            Assert.Equal(File.ReadAllBytes(file), mail.Attachments[0].Value);
            // The attachment's file is closed again once the send is done.
            File.Open(file, FileMode.Open, FileAccess.ReadWrite, FileShare.None).Dispose();
        }

        [Fact]
        public void CcAndBccReachRelayAsRecipients()
        {
            // The replacement reads Cc and Bcc from the relayed message and joins them with ';',
            // so both lists must come back unchanged.
            Assert.True(new MailService().SendMail("from@sender.example", "one@to.example", "Copies", "Body", "cc1@copy.example;cc2@copy.example", "bcc@blind.example", false, ""));

            TakenMail mail = p_Taken("Copies");
            Assert.Equal("cc1@copy.example;cc2@copy.example", mail.Cc);
            Assert.Equal("bcc@blind.example", mail.Bcc);
        }

        [Fact]
        public void PreparedMessageGetsDefaultSenderAndSubject()
        {
            MailMessage withSender = new MailMessage { Sender = new MailAddress("sender@own.example"), Body = "With sender" };
            withSender.To.Add("one@to.example");
            MailMessage withoutSender = new MailMessage { Body = "Without sender" };
            withoutSender.To.Add("one@to.example");
            MailService service = new MailService();

            // Neither message sets From or Subject; From is expected to come from Sender when it
            // is set, or else from a default address, and the subject from a default.
            Assert.True(service.SendMail(withSender));
            Assert.True(service.SendMail(withoutSender));

            TakenMail first = _replacement.Mails.Single(m => m.Body == "With sender");
            Assert.Equal("sender@own.example", first.From);
            Assert.Equal("(Mangler emne)", first.Subject);
            Assert.Equal("mailer@sender.example", _replacement.Mails.Single(m => m.Body == "Without sender").From);
        }

        [Fact]
        public void WebApiRouteTakesFieldsAndUploads()
        {
            // The '&' in this name must be encoded in the upload's query string, or the
            // replacement would read the file name as just "Q".
            string first = p_WriteFile("Q&A first.txt", 40);
            string second = p_WriteFile("api-second.bin", 2000);
            MailService service = new MailService();
            Assert.True(service.SetProviderByString("ElasticEmail"));

            // Each file is uploaded first, and the form's attachments field lists the returned
            // references in file order, which the index checks below rely on.
            Assert.True(service.SendMail("from@sender.example", "one@to.example", "Web API", "<p>Hei</p>", "cc1@copy.example;cc2@copy.example", "bcc@blind.example", true, first + ";" + second), service.LastErrorMessage);

            TakenMail mail = p_Taken("Web API");
            Assert.Equal("web API", mail.Route);
            Assert.Equal("one@to.example", mail.Fields["to"]);
            Assert.Equal("from@sender.example", mail.Fields["from"]);
            Assert.Equal("<p>Hei</p>", mail.Fields["body_html"]);
            Assert.Equal("cc1@copy.example;cc2@copy.example", mail.Cc);
            Assert.Equal("bcc@blind.example", mail.Bcc);
            string[] references = mail.Fields["attachments"].Split(';');
            Assert.Equal(2, references.Length);
            Assert.Equal("Q&A first.txt", _replacement.Uploads[references[0]].Key);
            Assert.Equal(File.ReadAllBytes(first), _replacement.Uploads[references[0]].Value);
            Assert.Equal(File.ReadAllBytes(second), _replacement.Uploads[references[1]].Value);
        }

        [Fact]
        public void WebApiSendWhoseStatusLookupFailsCountsAsSentOnce()
        {
            // A web API that takes each POST and fails every other request.
            int posts = 0;
            HttpListener api = new HttpListener();
            api.Prefixes.Add("http://127.0.0.1:8026/");
            api.Start();
            Task.Run(() =>
            {
                while (api.IsListening)
                {
                    HttpListenerContext context = api.GetContext();
                    bool post = context.Request.HttpMethod == "POST";
                    // Interlocked because the counter is written on the listener's task and read
                    // on the test thread.
                    if (post) Interlocked.Increment(ref posts);
                    context.Response.StatusCode = post ? 200 : 500;
                    context.Response.Close();
                }
            });
            Environment.SetEnvironmentVariable("MAILING_ELASTIC_API", "http://127.0.0.1:8026");

            // The POST is taken but every status lookup gets 500; the send must still report
            // success.
            bool sent = new MailService(EmailProvider.ElasticEmail).SendMail("from@sender.example", "one@to.example", "Status fails", "Body");
            api.Close();

            Assert.True(sent);
            // A single POST shows that the failed status lookup did not lead to a second send.
            Assert.Equal(1, posts);
        }

        [Fact]
        public void FailedRelayFallsBackToWebApiAndFailsWhenBothFail()
        {
            // Unless told otherwise, the relay route asks for TLS, which the replacement's relay
            // does not offer, so the mail and the credentials never reach it unencrypted.
            Environment.SetEnvironmentVariable("MAILING_SMTP_SSL", null);
            Assert.True(new MailService().SendMail("from@sender.example", "one@to.example", "No TLS", "Body"));
            // Refused by the relay for want of TLS, the mail goes on to the web API.
            Assert.Equal("web API", p_Taken("No TLS").Route);

            // The replacement's relay listens on 127.0.0.1 alone, so nothing answers here.
            Environment.SetEnvironmentVariable("MAILING_SMTP_SERVER", "127.0.0.2");
            MailService service = new MailService();

            Assert.True(service.SendMail("from@sender.example", "one@to.example", "Fallback", "Body"));
            Assert.Equal("web API", p_Taken("Fallback").Route);

            // Nothing listens on port 1, so both the relay and the web API now fail.
            Environment.SetEnvironmentVariable("MAILING_ELASTIC_API", "http://127.0.0.1:1");
            Assert.False(service.SendMail("from@sender.example", "one@to.example", "Nowhere", "Body"));
            // The failed mail must not have reached either route.
            Assert.DoesNotContain(_replacement.Mails, m => m.Subject == "Nowhere");
        }
    }
}
