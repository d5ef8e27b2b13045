using System;
using System.Collections.Concurrent;
using System.Reflection;
using System.Resources;
using ZENMETRA.Common.ErrorRepository.Attributes;
using ZENMETRA.Common.Localization.Attributes;

namespace ZENMETRA.Common.Localization.ResourcePool
{
    public static class NLanguageResourcePoolManager
    {
        /// <summary>
        /// One resource manager per enum of keys, so its resource is read once and then cached.
        /// </summary>
        private static readonly ConcurrentDictionary<Type, ResourceManager> Pool = new ConcurrentDictionary<Type, ResourceManager>();

        /// <summary>
        /// The key's text in the current UI culture from the resource that its enum names; when
        /// asked and the key has an error code, prefixed with the project initials and the code.
        /// </summary>
        public static string TranslateWithErrCode(Enum key, bool showErrCodeIfExists)
        {
            var type = key.GetType();
            var text = Pool.GetOrAdd(type, t =>
            {
                var resource = t.GetCustomAttribute<NLanguageResourceAttribute>();
                return new ResourceManager(resource.BaseName, resource.ResourceType.Assembly);
            }).GetString(key.ToString());

            var errorCode = type.GetField(key.ToString()).GetCustomAttribute<NProjectErrorCodeAttribute>();
            if (showErrCodeIfExists && errorCode != null)
                text = $"{type.GetCustomAttribute<NProjectInitialsAttribute>()?.Initials}-{errorCode.Code}: {text}";

            return text;
        }
    }
}
