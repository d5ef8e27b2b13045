using System;
using System.Runtime.Serialization;

namespace ZENMETRA.Notification.Mail.Common
{
    /// <summary>
    /// Inherits all settings; Clone returns the runtime type, so this subclass is cloned too.
    /// </summary>
    [Serializable()]
    [DataContract(Name = "Oauth2SmtpClientSettings", Namespace = Namespaces.Mail)]
    public class Oauth2SmtpClientSettings : MailSettings,ICloneable
    {
        /// <summary>
        /// Stand for the base ClientId and TenantId, so either static type reads the same values.
        /// </summary>
        [DataMember]
        public new string ClientId { get => base.ClientId; set => base.ClientId = value; }
        [DataMember]
        public new string TenantId { get => base.TenantId; set => base.TenantId = value; }
    }
}
