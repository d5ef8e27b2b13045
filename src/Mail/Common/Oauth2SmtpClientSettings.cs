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
        /// Hides the base ClientId and TenantId; which one is read depends on the static type used.
        /// </summary>
        [DataMember]
        public string ClientId { get; set; }
        [DataMember]
        public string TenantId { get; set; }
    }
}
