/*
 * Lists the notification module's error resources. Attributes give each member a project error
 * code from 1 to 3, and give the type the initials NTF and the Content resource. The codes come
 * from the attributes, not from the enum's own values.
 */
using ZENMETRA.Common.ErrorRepository.Attributes;
using ZENMETRA.Common.Localization.Attributes;
using ZENMETRA.Notification.Resource;

namespace ZENMETRA.Notification.Resource
{
    [NProjectInitials("NTF", typeof(NotificationResources))]
    [NLanguageResource("ZENMETRA.Notification.Resource.Content", typeof(Content))]
    public enum NotificationResources
    {
        [NProjectErrorCode(1)]
        MailClientMisconfiguredOrMissing,

        [NProjectErrorCode(2)]
        FilenameNotAssigned,

        [NProjectErrorCode(3)]
        ErrorWhileParsingMsgBody,
    }
}
