/*
 * Extends MailSettings with an Exchange server version and a flag for keeping copies of sent mail,
 * both as data-contract members.
 */
using ZENMETRA.Common.Types.Mail;
using ZENMETRA.Notification.Mail.Common;
using System;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace ZENMETRA.Notification.Mail.Clients
{
    [Serializable]
    [DataContract(Namespace = "http://www.vendor.example/ZENMETRA/Mail/", Name = "ExchangeSettings")]
    public class ExchangeSettings : MailSettings, ICloneable
    {
        /// <summary>
        /// The data-contract serializer writes only DataMember properties, so these two are added
        /// to what MailSettings contributes.
        /// </summary>
        [DataMember]
        public ExchangeServerVersion Version { get; set; }
        [DataMember]
        public bool SaveCopyOfSentMails { get; set; }
    }
}
