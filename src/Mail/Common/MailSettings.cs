/*
 * Holds mail server connection settings, credentials, and OAuth client and tenant ids, plus flags
 * that allow messages with an empty subject or text. Clone gives a shallow copy.
 */
using System;
using System.Runtime.Serialization;

namespace ZENMETRA.Notification.Mail.Common
{
    [Serializable()]
    [DataContract(Name = "MailSettings" , Namespace = Namespaces.Mail )]
    public class MailSettings : ICloneable
    {
        [DataMember]
        public string Server { get; set; }
        [DataMember]
        public int Port { get; set; }
        [DataMember]
        public bool SSL { get; set; }
        [DataMember]
        public string UserName { get; set; }
        [DataMember]
        public string Password { get; set; }
        [DataMember]
        public bool AllowMessagesWithoutSubject { get; set; }
        [DataMember]
        public bool AllowMessagesWithoutText { get; set; }
        [DataMember]
        public bool OpenRelay { get; set; }
        [DataMember]
        public string ClientId { get; set; }
        [DataMember]
        public string TenantId { get; set; }
        /// <summary>
        /// Both allow flags default to true; all other members keep their type defaults.
        /// </summary>
        public MailSettings()
        {
            this.AllowMessagesWithoutSubject = true;
            this.AllowMessagesWithoutText = true;
        }

        /// <summary>
        /// MemberwiseClone keeps the runtime type, so a derived settings object clones as itself.
        /// </summary>
        public object Clone()
        {
            return this.MemberwiseClone();
        }
    }
}
