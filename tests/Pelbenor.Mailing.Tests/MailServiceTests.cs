/*
 * Exercises MailService through the desktop-client route, whose MailItem.Send writes each field to
 * standard output, so each test wraps its send in CaptureConsole and asserts on the captured text.
 * Validation tests check that a refused mail prints nothing and leaves its reasons in
 * LastErrorMessage. Provider tests choose routes by name, and reach a fallback by pointing
 * MAILING_SMTP_SERVER at an address where no relay answers.
 */
using System;
using System.IO;
using Pelbenor.Mailing;
using Xunit;

// The stand-ins write to the one Console, so the tests run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Pelbenor.Mailing.Tests
{
    public class MailServiceTests
    {
        /// <summary>
        /// Runs the action and returns what it wrote to standard output.
        /// </summary>
        internal static string CaptureConsole(Action action)
        {
            TextWriter original = Console.Out;
            StringWriter captured = new StringWriter();
            Console.SetOut(captured);
            try
            {
                action();
            }
            finally
            {
                // Restored in finally so that an exception thrown inside the action does not leave
                // later tests writing into this test's StringWriter.
                Console.SetOut(original);
            }
            return captured.ToString();
        }

        [Fact]
        public void DesktopClientRouteSendsEveryFieldAndRemovesTemporaryFiles()
        {
            // A fresh temporary directory keeps these attachment names apart from other runs, so
            // the absence checks below cannot be misled by someone else's files.
            string dir = Directory.CreateTempSubdirectory().FullName;
            string first = Path.Combine(dir, "outlook-first.txt");
            string second = Path.Combine(dir, "outlook-second.bin");
            // WriteAllText writes UTF-8 without a byte order mark, so these twelve ASCII
            // characters give exactly the 12 bytes asserted below.
            File.WriteAllText(first, "twelve bytes");
            File.WriteAllBytes(second, new byte[300]);
            MailService service = new MailService(EmailProvider.Outlook);
            bool sent = false;

            // The result is assigned inside the lambda because CaptureConsole takes only an
            // Action; isBodyHTML true makes Send print olFormatHTML and the HTMLBody.
            string output = CaptureConsole(() => sent = service.SendMail("from@sender.example", "to@one.example;to@two.example", "Subject line", "<p>Hei</p>", "cc@copy.example", "bcc@blind.example", true, first + ";" + second));

            // LastErrorMessage is the failure text, so a refused send shows its reason.
            Assert.True(sent, service.LastErrorMessage);
            Assert.Contains("To: to@one.example;to@two.example", output);
            Assert.Contains("CC: cc@copy.example", output);
            Assert.Contains("BCC: bcc@blind.example", output);
            Assert.Contains("Subject: Subject line", output);
            Assert.Contains("BodyFormat: olFormatHTML", output);
            Assert.Contains("Body: <p>Hei</p>", output);
            Assert.Contains("Attachment: outlook-first.txt (12 bytes)", output);
            Assert.Contains("Attachment: outlook-second.bin (300 bytes)", output);
            // The test expects no copy of either attachment to remain in this folder under the
            // system temp path once SendMail has returned.
            string tmpPath = Path.Combine(Path.GetTempPath(), "UnimailAttachments");
            Assert.False(File.Exists(Path.Combine(tmpPath, "outlook-first.txt")));
            Assert.False(File.Exists(Path.Combine(tmpPath, "outlook-second.bin")));
            // The attachment's file is closed again once the send is done.
            File.Open(first, FileMode.Open, FileAccess.ReadWrite, FileShare.None).Dispose();
        }

        [Fact]
        public void InvalidMailIsRefusedWithEveryBrokenRuleAndReachesNoRoute()
        {
            MailService service = new MailService(EmailProvider.Outlook);
            bool sent = true;

            // The recipient has no dot in its domain and the body is empty; both rules must appear
            // in one message, so validation does not stop at the first broken rule.
            string output = CaptureConsole(() => sent = service.SendMail("from@sender.example", "to@nodot", "Subject", ""));

            Assert.False(sent);
            // Empty output shows that validation refused the mail before MailItem.Send could print
            // anything.
            Assert.Equal("", output);
            Assert.Contains("Recipients missing or invalid adress found", service.LastErrorMessage);
            Assert.Contains("Message body is empty", service.LastErrorMessage);
            Assert.Equal(service.LastErrorMessage, service.GetLastErrorMessage());

            // Only the CC list is broken here, so an exact match also shows that the previous
            // call's errors were not carried over.
            output = CaptureConsole(() => sent = service.SendMail("from@sender.example", "to@one.example", "Subject", "Body", "cc@nodot", null, false, null));

            Assert.False(sent);
            Assert.Equal("", output);
            Assert.Equal("Invalid adress found in CC list", service.LastErrorMessage);
        }

        [Fact]
        public void ProviderIsChosenByNameInAnyCase()
        {
            MailService service = new MailService();

            // The name matches in any case; the failed name that follows leaves the earlier choice
            // in place, and a failed fallback name leaves FallbackProviderType Unspecified.
            Assert.True(service.SetProviderByString("oUTLOOK"));
            Assert.False(service.SetProviderByString("Pigeon"));
            Assert.Equal(EmailProvider.Outlook, service.ProviderType);
            Assert.False(service.SetFallBackProviderByString("Pigeon"));
            Assert.Equal(EmailProvider.Unspecified, service.FallbackProviderType);

            string output = CaptureConsole(() => Assert.True(service.SendMail("from@sender.example", "to@one.example", "By name", "Body")));
            Assert.Contains("Subject: By name", output);

            // Nothing listens for the relay at 127.0.0.2, so the mail goes to the fallback chosen by name.
            Environment.SetEnvironmentVariable("MAILING_SMTP_SERVER", "127.0.0.2");
            MailService fallback = new MailService(EmailProvider.SMTP);
            Assert.True(fallback.SetFallBackProviderByString("outlook"));
            output = CaptureConsole(() => Assert.True(fallback.SendMail("from@sender.example", "to@one.example", "By fallback name", "Body")));
            // Cleared so that later tests do not inherit the unreachable relay address.
            Environment.SetEnvironmentVariable("MAILING_SMTP_SERVER", null);
            Assert.Contains("Subject: By fallback name", output);
        }

        [Fact]
        public void MailGunIsNotSupported()
        {
            MailService service = new MailService(EmailProvider.MailGun);

            Assert.False(service.SendMail("from@sender.example", "to@one.example", "Subject", "Body"));
            // The failure comes back as false, with the exception kept in LastError rather than
            // thrown to the caller.
            Assert.IsType<NotSupportedException>(service.LastError);
        }

        [Fact]
        public void RecipientsEndingInSeparatorAreRefused()
        {
            MailService service = new MailService(EmailProvider.Outlook);

            // A trailing ';' leaves an empty last recipient, which is refused with an
            // ArgumentException rather than skipped.
            Assert.False(service.SendMail("from@sender.example", "to@one.example;", "Subject", "Body"));
            Assert.IsType<ArgumentException>(service.LastError);
        }

        [Fact]
        public void CopyToCopiesFromCurrentPositionToEnd()
        {
            MemoryStream input = new MemoryStream(new byte[] { 1, 2, 3, 4, 5 });
            input.Position = 2;
            MemoryStream output = new MemoryStream();

            // Called as a plain static method; starting at Position 2 of five bytes, only 3, 4 and
            // 5 are copied, so the input is not rewound first.
            ExtensionMethods.CopyTo(input, output);

            Assert.Equal(new byte[] { 3, 4, 5 }, output.ToArray());
        }
    }
}
