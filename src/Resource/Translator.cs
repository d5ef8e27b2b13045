/*
 * Adds a Translate extension on NotificationResources values that defers to the resource pool
 * manager's error-code translation.
 */
using ZENMETRA.Common.Localization.ResourcePool;

namespace ZENMETRA.Notification.Resource
{
    public static class Translator
    {
        public static string Translate(this NotificationResources lang, bool showErrCodeIfExists = true)
        {
            return NLanguageResourcePoolManager.TranslateWithErrCode(lang, showErrCodeIfExists);
        }
    }
}
