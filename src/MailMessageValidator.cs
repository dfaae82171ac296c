/*
 * Checks a MailMessage against a fixed set of rules and returns the message of each rule that
 * fails. The rules are built once, by the first instance constructed, into a static list that
 * every instance then shares; each Rule pairs a predicate with its failure text. Address checks go
 * through p_ValidEmailAdress, which demands an exact round trip through MailAddress.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Mail;

namespace Pelbenor.Mailing
{
    class MailMessageValidator
    {
        static List<Rule> ValidationRules;
        static object ValidationRulesLock = new object();


        public MailMessageValidator()
        {
            // The check is locked, so an instance built on another thread waits for the whole list.
            lock (ValidationRulesLock)
            if (ValidationRules == null)
            {

                ValidationRules = new List<Rule>();
                // To must hold at least one address and all must be valid, whereas Bcc and CC may
                // be empty.
                ValidationRules.Add(new Rule
                {
                    ValidationFunc = ms => p_ValidateMailAddressCollection(ms.To, false),
                    Message = "Recipients missing or invalid adress found"
                });
                ValidationRules.Add(new Rule
                {
                    ValidationFunc = ms => !String.IsNullOrEmpty(ms.Body),
                    Message = "Message body is empty"
                });
                // A null Sender passes; From is not checked by any rule.
                ValidationRules.Add(new Rule
                {
                    ValidationFunc = ms => ms.Sender == null || p_ValidEmailAdress(ms.Sender.Address),
                    Message = "Sender is missing or has invalid address"
                });
                ValidationRules.Add(new Rule
                {
                    ValidationFunc = ms => ms.Bcc == null || p_ValidateMailAddressCollection(ms.Bcc, true),
                    Message = "Invalid adress found in BCC list"
                });
                ValidationRules.Add(new Rule
                {
                    ValidationFunc = ms => ms.CC == null || p_ValidateMailAddressCollection(ms.CC, true),
                    Message = "Invalid adress found in CC list"
                });
            }
        }
        public bool Validate(MailMessage mail, out List<String> ValidationMessages)
        {
            // Every rule runs, so all failures are reported at once, in the order the rules were
            // added.
            ValidationMessages = ValidationRules.Where(r => !r.Validate(mail)).Select(r => r.Message).ToList();
            return ValidationMessages.Count == 0;
        }

        private bool p_ValidateMailAddressCollection(MailAddressCollection adrCollection, bool allowEmpty)
        {
            if (adrCollection == null || adrCollection.Count == 0)
                return allowEmpty;

            foreach (var adr in adrCollection)
            {
                if (!p_ValidEmailAdress(adr.Address)) return false;
            }
            return true;
        }

        private bool p_ValidEmailAdress(string address)
        {
          
            try
            {
                int indOfAt = address.IndexOf('@');
                int lastDot = address.LastIndexOf('.');

                // Pre-check: '@' must not be first and a '.' must follow it; "a@b" and "a.b@c"
                // both fail here.
                if (indOfAt > 0 && lastDot > indOfAt)
                {
                    var ma = new MailAddress(address);
                    return ma.Address == address;

                }


            }
            catch { }

            return false;

        }
    }


    class Rule
    {
        public string Message { get; set; }
        public Func<MailMessage, bool> ValidationFunc { get; set; }

        public virtual bool Validate(MailMessage validationObject)
        {
            return ValidationFunc.Invoke(validationObject);
        }
    }
}
