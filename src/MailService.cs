/*
 * Public entry point for sending mail: the three SendMail overloads build or take a MailMessage
 * and pass it to p_SendMail, which fills in a default sender and subject, runs
 * MailMessageValidator and sends through the chosen provider. If that provider returns false, the
 * message is sent once more through the fallback provider; an exception from either provider
 * instead reaches the overload's catch. Failures are logged through Logger, kept in _lastError and
 * returned as false. ProviderType and FallbackProviderType, set directly or by name, are read on
 * each send.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Mail;
using System.Text;
using Pelbenor.Mailing;

namespace Pelbenor.Mailing
{
    public class MailService
    {
        /// <summary>
        /// When true, each SendMail writes its step trace, including the body, to the log in its
        /// finally block.
        /// </summary>
        private static bool DEBUG_MODE = false;
        private EmailProvider _providerType;
        private EmailProvider _fallbackProviderType;
        /// <summary>
        /// Set only by p_LogErrorAndReturn, so it holds the most recent logged failure of this
        /// instance.
        /// </summary>
        private Exception _lastError;
        /// <summary>
        /// Created on first validation and kept for the instance's lifetime.
        /// </summary>
        private MailMessageValidator _messageValidator;




        public string LastErrorMessage
        {
            get
            {
                if (_lastError == null) return null;
                return _lastError.Message;
            }
        }

        public Exception LastError
        {
            get { return _lastError; }
        }


        /// <summary>
        /// Gets or sets the preferred provider. If not set, or set to Unspecified fallback prividers and default sys-settings will be used.
        /// </summary>
        /// <value>
        /// The provider type.
        /// </value>
        public EmailProvider ProviderType
        {
            get { return _providerType; }
            set { _providerType = value; }
        }

        public EmailProvider FallbackProviderType
        {
            get { return _fallbackProviderType; }
            set { _fallbackProviderType = value; }
        }

        public MailService()
        {
        }
        /// <summary>
        /// Only the preferred provider is set; the fallback stays Unspecified and resolves through
        /// DefaultValues.
        /// </summary>
        public MailService(EmailProvider provider)
        {
            ProviderType = provider;
        }

        /// <summary>
        /// Gets an errormessage from the last execution failure. Null if last execution success.
        /// </summary>
        /// <returns>
        /// Error message or null
        /// </returns>
        public string GetLastErrorMessage()
        {
            if (_lastError == null) return null;
            return _lastError.Message;
        }

        public bool SetProviderByString(string provider)
        {
            // Names are matched case-insensitively, so "smtp" or "ElasticEmail" work, and
            // "Unspecified" is accepted too. A null argument throws, as this method has no catch.
            var provName = Enum.GetNames(typeof(EmailProvider)).FirstOrDefault(n => n.ToLower() == provider.ToLower());
            if (!String.IsNullOrEmpty(provName))
            {
                ProviderType = (EmailProvider)Enum.Parse(typeof(EmailProvider), provName);
                return true;
            }

            // An unknown name leaves ProviderType unchanged.
            return false;
        }

        public bool SetFallBackProviderByString(string provider)
        {
            // Same matching as SetProviderByString, applied to the fallback.
            var provName = Enum.GetNames(typeof(EmailProvider)).FirstOrDefault(n => n.ToLower() == provider.ToLower());
            if (!String.IsNullOrEmpty(provName))
            {
                FallbackProviderType = (EmailProvider)Enum.Parse(typeof(EmailProvider), provName);
                return true;
            }

            return false;
        }

        public bool SendMail(string sender, string recievers, string subject, string body, string cc, string bcc, bool isBodyHTML, string filesToAttach)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("Entering SendMail");
            // The trace is built on every call but written only when DEBUG_MODE is true.
            sb.AppendFormat("> Sender: {0}, recivers:{1}, subject:{2}, body{3}, isbodyHTML:{4}, files:{5}", sender, recievers, subject, body, isBodyHTML, filesToAttach);
            sb.AppendLine();

            try
            {

                using MailMessage mail = new MailMessage();

                // mail is disposed when the method returns, which also releases the attachments
                // added below; an invalid sender throws here and ends in the catch.
                mail.From = new MailAddress(sender);
                sb.AppendLine("Adding recievers");

                // Each ';'-separated part must parse as an address, so a trailing ';' leaves an
                // empty part that throws and fails the whole send.
                foreach (string r in recievers.Split(';'))
                {
                    mail.To.Add(new MailAddress(r));

                }

                mail.Subject = subject;
                mail.Body = body;
                mail.IsBodyHtml = isBodyHTML;
                sb.AppendLine("Adding attachments");
                if (!String.IsNullOrEmpty(filesToAttach))
                {

                    foreach (string f in filesToAttach.Split(';'))
                    {
                        // A missing file is logged and skipped; the mail is still sent without it.
                        if (!File.Exists(f))
                        {
                            Logger.LogError(new Exception("File to attach was not found! Filename: " + f), new System.Diagnostics.StackFrame(), "Sending mail without this attachment");
                        }
                        else
                        {
                            mail.Attachments.Add(new Attachment(f));
                        }
                    }
                }


                // cc and bcc are optional; when given they are split on ';' like the recipients.
                if (!String.IsNullOrEmpty(bcc))
                {
                    foreach (var b in bcc.Split(';'))
                    {
                        mail.Bcc.Add(new MailAddress(b));
                    }
                }

                if (!String.IsNullOrEmpty(cc))
                {
                    foreach (var c in cc.Split(';'))
                    {
                        mail.CC.Add(new MailAddress(c));
                    }
                }
                sb.AppendLine("Sending mail");
                bool result = p_SendMail(mail);
                sb.AppendFormat("Send ok = {0}", result);
                return result;
            }
            catch (Exception ex)
            {
                // Any exception from building or sending, including one thrown by a provider, ends
                // here as false without trying the fallback.
                return p_LogErrorAndReturn<bool>(ex, new System.Diagnostics.StackFrame());
            }
            finally
            {
                if (DEBUG_MODE)
                    Logger.LogMessage(new System.Diagnostics.StackFrame(), sb.ToString());
            }

        }


        /// <summary>
        /// Same as the overload above but without CC and BCC.
        /// </summary>
        public bool SendMail(string sender, string recievers, string subject, string body, bool isBodyHTML = false, string filesToAttach = null)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("Entering SendMail");
            sb.AppendFormat("> Sender: {0}, recivers:{1}, subject:{2}, body{3}, isbodyHTML:{4}, files:{5}", sender, recievers, subject, body, isBodyHTML, filesToAttach);
            sb.AppendLine();
            try
            {

                using MailMessage mail = new MailMessage();

                mail.From = new MailAddress(sender);
                sb.AppendLine("Adding recievers");

                foreach (string r in recievers.Split(';'))
                {
                    mail.To.Add(new MailAddress(r));

                }

                mail.Subject = subject;
                mail.Body = body;
                mail.IsBodyHtml = isBodyHTML;
                sb.AppendLine("Adding attachments");
                if (!String.IsNullOrEmpty(filesToAttach))
                {

                    foreach (string f in filesToAttach.Split(';'))
                    {
                        if (!File.Exists(f))
                        {
                            Logger.LogError(new Exception("File to attach was not found! Filename: " + f), new System.Diagnostics.StackFrame(), "Sending mail without this attachment");
                        }
                        else
                        {
                            mail.Attachments.Add(new Attachment(f));
                        }
                    }
                }
                sb.AppendLine("Sending mail");
                bool result = p_SendMail(mail);
                sb.AppendFormat("Send ok = {0}", result);
                return result;
            }
            catch (Exception ex)
            {
                return p_LogErrorAndReturn<bool>(ex, new System.Diagnostics.StackFrame());
            }
            finally
            {

                if (DEBUG_MODE)
                    Logger.LogMessage(new System.Diagnostics.StackFrame(), sb.ToString());
            }

        }

        public bool SendMail(MailMessage mail)
        {
            StringBuilder sb = new StringBuilder();
            try
            {
                sb.AppendLine("Entering SendMail(Mailmessage mail)");
                // A null mail throws on this line, before p_SendMail's own null check, and is
                // caught below.
                sb.AppendFormat("> Sender: {0}, recivers:{1}, subject:{2}, body:{3}, isbodyHTML:{4}, files:{5}", mail.Sender != null ? mail.Sender.Address : "ikke angitt", p_ExtractAdresses(mail.To), mail.Subject, mail.Body, mail.IsBodyHtml, mail.Attachments.Count);
                sb.AppendLine();
                // mail is passed on as is and not disposed, so the caller keeps ownership of the
                // message.
                bool result = p_SendMail(mail);
                sb.AppendLine("Send ok = " + result.ToString());
                return result;


            }
            catch (Exception ex)
            {
                return p_LogErrorAndReturn<bool>(ex, new System.Diagnostics.StackFrame());


            }
            finally
            {

                if (DEBUG_MODE)
                    Logger.LogMessage(new System.Diagnostics.StackFrame(), sb.ToString());
            }

        }

        /// <summary>
        /// Defaults are applied to the caller's message itself, so a MailMessage passed in keeps
        /// the added From and Subject afterwards.
        /// </summary>
        private bool p_SendMail(MailMessage mail)
        {
            //Generell validering
            if (mail == null) return p_LogErrorAndReturn<bool>(new ArgumentException("Param Mail is null!"), new System.Diagnostics.StackFrame());

            //valider avsender.
            p_AddDefaultValues(mail);
            //valider øvrig mail
            if (!p_ValidateMailMessage(mail)) return false;
            //velg og kjør. 
            bool success = ProviderType.GetProviderInstance(_fallbackProviderType).SendEmail(mail);
            // Only a false return triggers the fallback. With both types Unspecified, the first
            // try resolves to DefaultValues.Provider (SMTP), and on false the retry uses
            // DefaultValues.FallbackProvider (ElasticEmail). With ProviderType Unspecified and
            // FallbackProviderType set, the first try already uses that fallback.
            if (!success)
            {
                // usedprovider only feeds the log message.
                EmailProvider usedprovider = ProviderType == EmailProvider.Unspecified ? DefaultValues.Provider : ProviderType;
                EmailProvider fallbackProvider = FallbackProviderType == EmailProvider.Unspecified ? DefaultValues.FallbackProvider : FallbackProviderType;

                Pelbenor.Mailing.Logger.LogError(new Exception(String.Format("Main provider failed: {0} - using fallback provider: {1}", usedprovider.ToString(), fallbackProvider.ToString())), new System.Diagnostics.StackFrame());
                //kjør fallback provider
                return fallbackProvider.GetProviderInstance(DefaultValues.FallbackProvider).SendEmail(mail);
            }
            return true;
        }

        private void p_AddDefaultValues(MailMessage mail)
        {
            // From falls back to Sender, then to the DefaultValues address and name; an existing
            // From is never replaced.
            if (mail.From == null)
            {
                if (mail.Sender != null)
                {
                    mail.From = mail.Sender;
                }
                else //hvis vi ikke har sender - sett default
                {
                    mail.From = new MailAddress(DefaultValues.FromAddress, DefaultValues.From);
                }
            }

            if (String.IsNullOrEmpty(mail.Subject)) mail.Subject = DefaultValues.Subject;

        }

        private bool p_ValidateMailMessage(MailMessage msg)
        {

            //er meldingen er gyldig utifra denne regelen eller en av de generelle regler under?
            if (_messageValidator == null) _messageValidator = new MailMessageValidator();
            List<string> validationErrors = null;
            // All failed rule messages are joined with ", " into one exception, e.g. "Message body
            // is empty, Sender is missing or has invalid address".
            if (!_messageValidator.Validate(msg, out validationErrors))
            {
                Exception vex = new Exception(String.Join(", ", validationErrors.ToArray()));
                return p_LogErrorAndReturn<bool>(vex, new System.Diagnostics.StackFrame());

            }
            else
            {
                return true;
            }

        }

        /// <summary>
        /// Returns default(T), which is false for the bool callers, so a failure can be logged and
        /// returned in one statement.
        /// </summary>
        private T p_LogErrorAndReturn<T>(Exception ex, System.Diagnostics.StackFrame sf)
        {
            Pelbenor.Mailing.Logger.LogError(ex, sf);
            _lastError = ex;
            return default(T);
        }



        private string p_ExtractAdresses(MailAddressCollection mac)
        {
            // Returns "" for an empty collection, else the addresses joined with ", ", used only
            // in the debug trace.
            if (mac == null || mac.Count == 0) return "";
            var adr = mac.Select(m => m.Address).ToArray();
            return String.Join(", ", adr);

        }
    }

}
