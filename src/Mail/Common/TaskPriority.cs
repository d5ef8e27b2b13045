/*
 * Three priority levels numbered 0, 1 and 2 in order, so the default value is Low.
 */
using ZENMETRA.Common.Utils.Extensions;

namespace ZENMETRA.Notification.Mail.Common
{
    public enum TaskPriority
    {
        Low,
        Normal,
        High
    }
}
