// Stands in for Ace's language extensions (not served): the equality checks the settings page uses.
using System.Collections.Generic;

namespace Ace
{
    public static class LE
    {
        public static bool Is<T>(T value, T other)
        {
            return EqualityComparer<T>.Default.Equals(value, other);
        }

        public static bool IsNot<T>(T value, T other)
        {
            return !Is(value, other);
        }
    }
}
