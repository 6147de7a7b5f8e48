using System.Collections.Generic;

namespace DorlaTor.Core.Extensions
{
    public static class EnumExtensions
    {
        /// <summary>
        /// True when the value equals any of the given ones.
        /// </summary>
        public static bool IsAnyOf<T>(this T value, params T[] values)
        {
            var comparer = EqualityComparer<T>.Default;
            foreach (var candidate in values)
            {
                if (comparer.Equals(value, candidate))
                {
                    return true;
                }
            }

            return false;
        }
    }
}
