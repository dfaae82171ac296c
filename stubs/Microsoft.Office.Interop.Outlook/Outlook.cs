// Stand-in for the desktop mail client's interop assembly, which these machines lack. It holds
// only what Pelbenor.Mailing.PelbenorOutlook calls; Send() is where the client takes the mail,
// and here it writes the item to standard output.
using System;
using System.Collections.Generic;
using System.IO;

namespace Microsoft.Office.Interop.Outlook
{
    public enum OlItemType
    {
        olMailItem = 0
    }

    public enum OlBodyFormat
    {
        olFormatPlain = 1,
        olFormatHTML = 2
    }

    public class ApplicationClass
    {
        public object CreateItem(OlItemType itemType)
        {
            return new MailItem();
        }
    }

    public class MailItem
    {
        public string Subject { get; set; }
        public string Body { get; set; }
        public string HTMLBody { get; set; }
        public OlBodyFormat BodyFormat { get; set; }
        public string To { get; set; }
        public string CC { get; set; }
        public string BCC { get; set; }
        public Attachments Attachments { get; } = new Attachments();

        public void Send()
        {
            Console.WriteLine("Desktop client stand-in took a mail:");
            Console.WriteLine("To: " + To);
            Console.WriteLine("CC: " + CC);
            Console.WriteLine("BCC: " + BCC);
            Console.WriteLine("Subject: " + Subject);
            Console.WriteLine("BodyFormat: " + BodyFormat);
            Console.WriteLine("Body: " + (BodyFormat == OlBodyFormat.olFormatHTML ? HTMLBody : Body));
            foreach (var file in Attachments.Files)
            {
                Console.WriteLine("Attachment: {0} ({1} bytes)", file.Key, file.Value.Length);
            }
        }
    }

    public class Attachments
    {
        internal List<KeyValuePair<string, byte[]>> Files { get; } = new List<KeyValuePair<string, byte[]>>();

        /// <summary>
        /// Reads the file at once, as the caller may delete it before Send.
        /// </summary>
        public void Add(string source)
        {
            Files.Add(new KeyValuePair<string, byte[]>(Path.GetFileName(source), File.ReadAllBytes(source)));
        }
    }
}
