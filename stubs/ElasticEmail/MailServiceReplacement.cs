// Local replacement of the mail service that the relay and web API routes call, which these
// machines cannot reach. On 127.0.0.1 only: the SMTP relay on port 2525 (each connection handed on
// to netDumbster) and the web API on http://127.0.0.1:8025/. It keeps and prints each mail it takes.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using MimeKit;
using netDumbster.smtp;

namespace ElasticEmail
{
    /// <summary>
    /// A mail as the relay or the web API took it.
    /// </summary>
    public class TakenMail
    {
        public string Route { get; set; }
        public string From { get; set; }
        public string To { get; set; }
        public string Cc { get; set; }
        public string Bcc { get; set; }
        public string Subject { get; set; }
        public string Body { get; set; }
        public List<KeyValuePair<string, byte[]>> Attachments { get; set; }
        /// <summary>
        /// The form's fields; web API only.
        /// </summary>
        public NameValueCollection Fields { get; set; }

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("The " + Route + " took a mail:");
            sb.AppendLine("From: " + From);
            sb.AppendLine("To: " + To);
            sb.AppendLine("Cc: " + Cc);
            sb.AppendLine("Bcc: " + Bcc);
            sb.AppendLine("Subject: " + Subject);
            sb.AppendLine("Body: " + Body);
            foreach (var att in Attachments)
            {
                sb.AppendLine(String.Format("Attachment: {0} ({1} bytes)", att.Key, att.Value.Length));
            }
            return sb.ToString();
        }
    }

    public class MailServiceReplacement : IDisposable
    {
        public const int RelayPort = 2525;
        public const string ApiPrefix = "http://127.0.0.1:8025/";

        private TcpListener _relay = new TcpListener(IPAddress.Loopback, RelayPort);
        private SmtpProcessor _smtp = new SmtpProcessor("localhost", new ConcurrentBag<SmtpMessage>());
        private HttpListener _api = new HttpListener();
        private ConcurrentDictionary<string, NameValueCollection> _apiMails = new ConcurrentDictionary<string, NameValueCollection>();

        /// <summary>
        /// Every mail taken, by either route, in the order taken.
        /// </summary>
        public ConcurrentQueue<TakenMail> Mails { get; } = new ConcurrentQueue<TakenMail>();

        /// <summary>
        /// Uploaded attachments by reference: file name and bytes.
        /// </summary>
        public ConcurrentDictionary<string, KeyValuePair<string, byte[]>> Uploads { get; } = new ConcurrentDictionary<string, KeyValuePair<string, byte[]>>();

        public MailServiceReplacement()
        {
            _smtp.MessageReceived += (sender, e) => p_Take(p_FromRelay(e.Message));
            _relay.Start();
            Task.Run(p_ServeRelay);
            _api.Prefixes.Add(ApiPrefix);
            _api.Start();
            Task.Run(p_ServeApi);
        }

        public void Dispose()
        {
            _relay.Stop();
            _api.Close();
        }

        private void p_Take(TakenMail mail)
        {
            Mails.Enqueue(mail);
            Console.WriteLine(mail);
        }

        private static TakenMail p_FromRelay(SmtpMessage message)
        {
            MimeMessage mime = MimeMessage.Load(new MemoryStream(Encoding.UTF8.GetBytes(message.Data)));
            return new TakenMail
            {
                Route = "relay",
                From = message.FromAddress.Address,
                To = String.Join(";", message.ToAddresses.Select(a => a.Address)),
                Cc = String.Join(";", message.CcAddresses.Select(a => a.Address)),
                Bcc = String.Join(";", message.BccAddresses.Select(a => a.Address)),
                Subject = mime.Subject,
                // netDumbster keeps the line breaks that end the DATA command with a single-part body.
                Body = (mime.HtmlBody ?? mime.TextBody).TrimEnd('\r', '\n'),
                Attachments = mime.Attachments.OfType<MimePart>().Select(part =>
                {
                    MemoryStream content = new MemoryStream();
                    part.Content.DecodeTo(content);
                    return new KeyValuePair<string, byte[]>(part.FileName, content.ToArray());
                }).ToList()
            };
        }

        /// <summary>
        /// Serves each connection on its own thread, as a relay does: netDumbster's own server
        /// takes one connection at a time, and a client that leaves its connection open would
        /// hold it.
        /// </summary>
        private async Task p_ServeRelay()
        {
            while (true)
            {
                Socket socket;
                try
                {
                    socket = await _relay.AcceptSocketAsync();
                }
                catch (Exception)
                {
                    return; // stopped
                }
                new Thread(() => _smtp.ProcessConnection(socket)) { IsBackground = true }.Start();
            }
        }

        private async Task p_ServeApi()
        {
            while (_api.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await _api.GetContextAsync();
                }
                catch (Exception)
                {
                    return; // stopped
                }
                try
                {
                    p_Answer(context);
                }
                catch (Exception ex)
                {
                    Console.WriteLine("The web API failed: " + ex.Message);
                    context.Response.StatusCode = 500;
                    context.Response.Close();
                }
            }
        }

        /// <summary>
        /// POST /mailer/send, PUT /attachments/upload?file=NAME and GET /mailer/status/{id}; any
        /// other request, or an id never given, gets 404.
        /// </summary>
        private void p_Answer(HttpListenerContext context)
        {
            HttpListenerRequest request = context.Request;
            string path = request.Url.AbsolutePath;
            string answer = null;
            NameValueCollection fields;
            if (request.HttpMethod == "POST" && path == "/mailer/send")
            {
                using (StreamReader reader = new StreamReader(request.InputStream))
                {
                    fields = HttpUtility.ParseQueryString(reader.ReadToEnd());
                }
                answer = Guid.NewGuid().ToString("N");
                _apiMails[answer] = fields;
                p_Take(new TakenMail
                {
                    Route = "web API",
                    From = fields["from"],
                    To = fields["to"],
                    Cc = fields["cc"],
                    Bcc = fields["bcc"],
                    Subject = fields["subject"],
                    Body = fields["body_html"] ?? fields["body_text"],
                    Attachments = String.IsNullOrEmpty(fields["attachments"]) ? new List<KeyValuePair<string, byte[]>>() : fields["attachments"].Split(';').Select(r => Uploads[r]).ToList(),
                    Fields = fields
                });
            }
            else if (request.HttpMethod == "PUT" && path == "/attachments/upload")
            {
                MemoryStream content = new MemoryStream();
                request.InputStream.CopyTo(content);
                answer = Guid.NewGuid().ToString("N");
                Uploads[answer] = new KeyValuePair<string, byte[]>(request.QueryString["file"], content.ToArray());
            }
            else if (request.HttpMethod == "GET" && path.StartsWith("/mailer/status/") && _apiMails.TryGetValue(path.Substring("/mailer/status/".Length), out fields))
            {
                answer = "status=sent&" + fields;
            }

            context.Response.StatusCode = answer == null ? 404 : 200;
            byte[] bytes = Encoding.UTF8.GetBytes(answer ?? "Not found");
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }
    }
}
