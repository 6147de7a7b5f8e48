using System.Collections.Generic;
using System.Linq;

namespace DorlaTor.Core.Extensions
{
    public static class EnumExtensions
    {
        /// <summary>
        /// Whether value equals one of values.
        /// </summary>
        public static bool IsAnyOf<T>(this T value, params T[] values)
        {
            return values.Contains(value, EqualityComparer<T>.Default);
        }
    }
}
