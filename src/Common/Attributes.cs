using System;

namespace ZENMETRA.Common.ErrorRepository.Attributes
{
    /// <summary>
    /// Names the project whose error codes an enum of resource keys holds, as in NTF-2.
    /// </summary>
    [AttributeUsage(AttributeTargets.Enum)]
    public class NProjectInitialsAttribute : Attribute
    {
        public NProjectInitialsAttribute(string initials, Type type)
        {
            Initials = initials;
            Type = type;
        }

        public string Initials { get; }
        public Type Type { get; }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class NProjectErrorCodeAttribute : Attribute
    {
        public NProjectErrorCodeAttribute(int code)
        {
            Code = code;
        }

        public int Code { get; }
    }
}

namespace ZENMETRA.Common.Localization.Attributes
{
    /// <summary>
    /// Names the resource, by base name and by a type of its assembly, that holds an enum's texts.
    /// </summary>
    [AttributeUsage(AttributeTargets.Enum)]
    public class NLanguageResourceAttribute : Attribute
    {
        public NLanguageResourceAttribute(string baseName, Type resourceType)
        {
            BaseName = baseName;
            ResourceType = resourceType;
        }

        public string BaseName { get; }
        public Type ResourceType { get; }
    }
}
