using System.Collections.Generic;
using System.Linq;

namespace ZENMETRA.Common.Utils.Extensions
{
    /// <summary>
    /// Null checks shared by the library; a string counts as assigned only when it is not empty.
    /// </summary>
    public static class Extensions
    {
        public static bool Assigned(this object value)
        {
            return value is string text ? !string.IsNullOrEmpty(text) : value != null;
        }

        public static bool NotAssigned(this object value)
        {
            return !value.Assigned();
        }

        public static bool IsNullOrEmpty<T>(this IEnumerable<T> source)
        {
            return source == null || !source.Any();
        }
    }
}
