using System;
using System.Reflection;
using System.Resources;
using ZENMETRA.Common.ErrorRepository.Attributes;
using ZENMETRA.Common.Localization.Attributes;

namespace ZENMETRA.Common.Localization.ResourcePool
{
    public static class NLanguageResourcePoolManager
    {
        /// <summary>
        /// The key's text in the current UI culture from the resource that its enum names; when
        /// asked and the key has an error code, prefixed with the project initials and the code.
        /// </summary>
        public static string TranslateWithErrCode(Enum key, bool showErrCodeIfExists)
        {
            var type = key.GetType();
            var resource = type.GetCustomAttribute<NLanguageResourceAttribute>();
            var text = new ResourceManager(resource.BaseName, resource.ResourceType.Assembly).GetString(key.ToString());

            var errorCode = type.GetField(key.ToString()).GetCustomAttribute<NProjectErrorCodeAttribute>();
            if (showErrCodeIfExists && errorCode != null)
                text = $"{type.GetCustomAttribute<NProjectInitialsAttribute>()?.Initials}-{errorCode.Code}: {text}";

            return text;
        }
    }
}
