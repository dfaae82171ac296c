/*
 * Sends a MailMessage through the Elastic Email HTTP API as a form POST, turning recipients,
 * sender, body and attachments into form fields. Attachments are uploaded one by one with PUT
 * requests before the POST, and the joined upload responses go in the attachments field. After the
 * POST a status request is made, and its text is kept in LastResponse. SendEmail returns false,
 * with the error in LastResponse, only when building or posting the request throws, which is what
 * makes MailService try its fallback provider.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Mail;

namespace Pelbenor.Mailing
{
    class ElasticEmail : IEmailProvider
    {
        private static string _usrName = "account@company.example";
        private static string _apiKey = "YOUR_ELASTIC_API_KEY";

        private static string _defaultFromMail = "mailer@sender.example";
        private static string _defaultFrom = "Example Portal";
        private static string _defaultSubject = "(Mangler emne)";


        /// <summary>
        /// Holds the status text after a send or the error text after a failure; null until
        /// SendEmail has run.
        /// </summary>
        private string _lastResponse;
        public string LastResponse
        {
            get
            {
                return _lastResponse;
            }
        }


        public bool SendEmail(System.Net.Mail.MailMessage mail)
        {
            // The client is disposed in the finally block on every path, including the early
            // return true inside the try.
            WebClient webclient = new WebClient();
            try
            {

                System.Collections.Specialized.NameValueCollection formValues = new System.Collections.Specialized.NameValueCollection();

                // Credentials for the POST come from DefaultValues, while the upload methods below
                // use this class's own static fields.
                formValues.Add("username", DefaultValues.ElasticMailUsrName);
                formValues.Add("api_key", DefaultValues.ElasticAPIKey);

                // Recipients are sent ';'-joined; CC and BCC only when the mail has them.
                formValues.Add("to", String.Join(";", mail.To.Select(a => a.Address).ToArray()));
                // p_SafeAdd leaves cc out when the joined string is empty, since no default is
                // passed.
                p_SafeAdd("cc", String.Join(";", mail.CC.Select(a => a.Address).ToArray()), formValues);
                p_SafeAdd("bcc", String.Join(";", mail.Bcc.Select(a => a.Address).ToArray()), formValues);
                formValues.Add("subject", mail.Subject);

                // MailService.p_AddDefaultValues sets From before any provider runs, so From is
                // present on that path.
                formValues.Add("from_name", mail.From.DisplayName);
                formValues.Add("from", mail.From.Address);


                if (mail.IsBodyHtml)
                {
                    formValues.Add("body_html", mail.Body);

                }
                else
                {
                    formValues.Add("body_text", mail.Body);
                }

                //att
                if (mail.Attachments != null && mail.Attachments.Count > 0)
                {
                    // fileref starts null so the first response is taken as is and each later one
                    // is appended after ';', e.g. refs A, B, C give "A;B;C".
                    string fileref = null;
                    foreach (var att in mail.Attachments)
                    {
                        if (fileref == null)
                        {
                            // An upload that throws aborts the whole send through the outer catch,
                            // so the mail is not posted without the attachment.
                            fileref = p_UploadAttachment(att.ContentStream, att.Name);
                        }
                        else
                        {
                            fileref = String.Format("{0};{1}", fileref, p_UploadAttachment(att.ContentStream, att.Name));
                        }
                    }

                    formValues.Add("attachments", fileref);
                }


                // The send counts as successful once the POST returns. The status lookup that
                // follows treats the POST response as an id; if that lookup throws, the failure is
                // logged and the send still reports success, so no fallback sends it again.
                byte[] sendResponse = webclient.UploadValues(DefaultValues.ElasticAPIAddress + "/mailer/send", formValues);
                try
                {
                    // The text kept in LastResponse is the status reply, not the reply to the
                    // POST.
                    _lastResponse = p_GetResponse(System.Text.Encoding.UTF8.GetString(sendResponse));
                }
                catch (Exception ex)
                {
                    _lastResponse = String.Format("Mail accepted, status lookup failed: {0} ", ex.Message);
                    Pelbenor.Mailing.Logger.LogError(ex, new System.Diagnostics.StackFrame());
                }
                return true;
            }
            catch (Exception ex)
            {
                // Reached on any failure before or during the POST; control falls through the
                // finally to return false.
                _lastResponse =  String.Format("Error sending email: {0} ", ex.Message);
                Pelbenor.Mailing.Logger.LogError(ex, new System.Diagnostics.StackFrame());
            }
            finally
            {
                if (webclient != null)
                {
                    webclient.Dispose();
                }

            }


            return false;
        }


        /// <summary>
        /// name is escaped for the query string, so a name with '&amp;' or spaces stays whole.
        /// </summary>
        private string p_UploadAttachment(Stream stream, string name)
        {
            // The query string carries the credentials; the response body, read as UTF-8, is
            // returned as the file reference used in the send form.
            string address = DefaultValues.ElasticAPIAddress + "/attachments/upload?username=" + _usrName + "&api_key=" + _apiKey + "&file=" + Uri.EscapeDataString(name);

            System.Net.WebRequest request = WebRequest.Create(address);

            request.Method = "PUT";

            // ContentLength must be known before writing, so the stream has to report its Length;
            // a non-seekable stream throws here and fails the send.
            request.ContentLength = stream.Length;

            using (System.IO.Stream reqStream = request.GetRequestStream())
            {

                stream.CopyTo(reqStream);
                // The caller's attachment stream is closed once copied, so the MailMessage cannot
                // read from it afterwards.
                stream.Close();

                using (System.Net.WebResponse response = request.GetResponse())
                {
                    String responseString = new System.IO.StreamReader(response.GetResponseStream(), System.Text.Encoding.UTF8).ReadToEnd();
                    response.Close();


                    return responseString;
                }
            }


        }

        /// <summary>
        /// Same upload as the stream overload, but opens a file by path and names the upload after
        /// the file name without its folder.
        /// </summary>
        private string p_UploadAttachment(string filepath)
        {
            using (System.IO.FileStream attachmentToUpload = System.IO.File.OpenRead(filepath))
            {

                string address = DefaultValues.ElasticAPIAddress + "/attachments/upload?username=" + _usrName + "&api_key=" + _apiKey + "&file=" + Uri.EscapeDataString(System.IO.Path.GetFileName(filepath));

                System.Net.WebRequest request = System.Net.WebRequest.Create(address);

                request.Method = "PUT";

                request.ContentLength = attachmentToUpload.Length;

                using (System.IO.Stream reqStream = request.GetRequestStream())
                {

                    attachmentToUpload.CopyTo(reqStream);
                    attachmentToUpload.Close();

                    using (System.Net.WebResponse response = request.GetResponse())
                    {
                        String responseString = new System.IO.StreamReader(response.GetResponseStream(), System.Text.Encoding.UTF8).ReadToEnd();
                        response.Close();


                        return responseString;
                    }
                }
            }
        }

        private string p_GetResponse(string guid, string param = "showdetails=true")
        {

            // guid is inserted into the path unescaped; param defaults to showdetails=true and is
            // appended after '?'.
            string address = string.Format("{0}/mailer/status/{1}?{2}", DefaultValues.ElasticAPIAddress, guid, param);

            System.Net.WebRequest request = System.Net.WebRequest.Create(address);

            request.Method = "GET";

            using (System.Net.WebResponse response = request.GetResponse())
            {
                String responseString = new System.IO.StreamReader(response.GetResponseStream(), System.Text.Encoding.UTF8).ReadToEnd();
                response.Close();


                return responseString;
            }
        }





        private void p_SafeAdd(string name, string value, System.Collections.Specialized.NameValueCollection collection, string defaultValue = "")
        {

            // A missing name or collection adds nothing.
            if (string.IsNullOrEmpty(name) || collection == null) return;

            // An empty value is replaced by defaultValue if that is non-empty, otherwise the field
            // is left out entirely; e.g. value "" with default "x" adds "x".
            if (!String.IsNullOrEmpty(value))
            {

                collection.Add(name, value);
            }
            else
            {
                if (!String.IsNullOrEmpty(defaultValue))
                    collection.Add(name, defaultValue);
            }
        }
    }
}
