/*
 * Sends a MailMessage by creating a mail item through Outlook COM interop and copying subject,
 * body, recipients and attachments onto it. Attachments are written to uniquely named files in a
 * temp folder because the item takes them by path; those paths are tracked in _tmpFiles and
 * deleted in the finally block after sending. Any exception is logged, kept for LastResponse and
 * turned into a false return.
 */
using Microsoft.Office.Interop.Outlook;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Mail;

namespace Pelbenor.Mailing
{
    public  class PelbenorOutlook : IEmailProvider
    {
        /// <summary>
        /// Lives on the instance, so files not deleted after one send are retried by the next send
        /// on the same instance.
        /// </summary>
        private List<String> _tmpFiles = new List<string>();
        private System.Exception _lastErr;
        public string LastResponse
        {
            // Empty string when the last send succeeded, since _lastErr is cleared at the start of
            // each send.
            get { if (_lastErr != null) return _lastErr.Message; return ""; }
    }

        public bool SendEmail(System.Net.Mail.MailMessage message)
        {
            try
            {
            _lastErr = null;
            Microsoft.Office.Interop.Outlook.MailItem outlookMail = new Microsoft.Office.Interop.Outlook.ApplicationClass().CreateItem(Microsoft.Office.Interop.Outlook.OlItemType.olMailItem) as Microsoft.Office.Interop.Outlook.MailItem;
           
            outlookMail.Subject = message.Subject;
            outlookMail.Body = message.Body;
            // For HTML the format is switched and HTMLBody set; plain text sets Body again with
            // the plain format.
            if (message.IsBodyHtml)
            {
                outlookMail.BodyFormat = OlBodyFormat.olFormatHTML;
                outlookMail.HTMLBody = message.Body;
            }
            else
            {
                outlookMail.BodyFormat = OlBodyFormat.olFormatPlain;
                outlookMail.Body = message.Body;
            }
            outlookMail.To = String.Join(";", message.To.Select(r => r.Address).ToArray());

            if (message.CC != null && message.CC.Count > 0)
            {
                outlookMail.CC = String.Join(";", message.CC.Select(r => r.Address).ToArray());
            }

            if (message.Bcc != null && message.Bcc.Count > 0)
            {
                outlookMail.BCC = String.Join(";", message.Bcc.Select(r => r.Address).ToArray());
            }
            if (message.Attachments != null && message.Attachments.Count > 0)
            {


                foreach (var att in message.Attachments)
                {
                    // Each attachment is saved to disk first; a failed save rethrows and aborts
                    // the send.
                    outlookMail.Attachments.Add(p_GetAttachmentTMPFile(att));
                }




            }

            outlookMail.Send();
            
            return true;
            }
            catch (System.Exception ex)
            {
                Pelbenor.Mailing.Logger.LogError(ex, new System.Diagnostics.StackFrame());
                _lastErr = ex;
            }
            finally
            {
                //ønsker å rydde etter oss, men dette skjer og på asynkront vis - det er derfor denne loopen har sånn feilhåndtering.
                for (int t = 0; _tmpFiles.Count > 0 && t < 100; t++)
                {
                    try
                    {
                        // At most 100 delete attempts are made in total; with two files where the
                        // first is locked, try 0 moves it to the end, try 1 deletes the second and
                        // try 2 retries the first. Files still undeleted after that stay in the
                        // list.
                        System.IO.File.Delete(_tmpFiles[0]);
                        _tmpFiles.RemoveAt(0);

                    }
                    catch (System.Exception)
                    {
                        // Not deleted yet: try the other files before this one again.
                        _tmpFiles.Add(_tmpFiles[0]);
                        _tmpFiles.RemoveAt(0);
                    }
                }
            }

            return false;
        }

        private string p_GetAttachmentTMPFile(System.Net.Mail.Attachment attachment)
        {
            try {
                
                // Files go into an UnimailAttachments folder under the system temp path, created
                // if needed.
                string fileName = System.IO.Path.Combine(p_GetTMPPath(), attachment.Name);

                int runs = 0;

                // Name clashes get a counter before the extension: if "report.pdf" exists,
                // "report(0).pdf" is tried, then "report(1).pdf", and so on.
                while(System.IO.File.Exists(fileName))
                {
                    fileName = System.IO.Path.Combine(p_GetTMPPath(), String.Format("{0}({1}){2}",
                        System.IO.Path.GetFileNameWithoutExtension(attachment.Name),
                        runs,
                        System.IO.Path.GetExtension(attachment.Name)));
                    runs++;
                }

                using (System.IO.FileStream fs = new System.IO.FileStream(fileName, System.IO.FileMode.Create))
                {
                    attachment.ContentStream.CopyTo(fs);
                    fs.Close();
                   
                }
                // Only a fully written file is tracked for deletion.
                _tmpFiles.Add(fileName);
                return fileName;
            }
            catch (System.Exception ex)
            {
                Pelbenor.Mailing.Logger.LogError(ex, new System.Diagnostics.StackFrame());
                throw;
            }
        }

        private string p_GetTMPPath()
        {
            var path = System.IO.Path.GetTempPath();
            path = System.IO.Path.Combine(path, "UnimailAttachments");
            if (!System.IO.Directory.Exists(path))
            {
                System.IO.Directory.CreateDirectory(path);
            }
            return path;
        }
    }
}
