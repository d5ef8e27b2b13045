using System;

namespace ZENMETRA.Common.Types.Patterns
{
    /// <summary>
    /// One lazily created, process-wide instance per type.
    /// </summary>
    public class NSingleton<T> where T : class, new()
    {
        private static readonly Lazy<T> _instance = new Lazy<T>(() => new T());

        public static T Instance()
        {
            return _instance.Value;
        }
    }
}
