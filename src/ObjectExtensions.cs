using System.Collections.Generic;

namespace PELDEBEX.Utils.Common
{
    /// <summary>
    /// Extensions for values of any type.
    /// </summary>
    public static class ObjectExtensions
    {
        /// <summary>
        /// True when value equals default(T): null for a reference type.
        /// </summary>
        public static bool IsDefault<T>(this T value)
        {
            return EqualityComparer<T>.Default.Equals(value, default(T));
        }
    }
}
