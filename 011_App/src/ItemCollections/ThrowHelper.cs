using System;

namespace ItemCollections
{
    /// <summary>
    /// Argument checks of the locked item list (ItemCollections/SynchronizedItemList.cs): each one
    /// throws, so the caller's next line runs only with a valid argument.
    /// </summary>
    internal static class ThrowHelper
    {
        internal static void ThrowArgumentNullException(string paramName)
        {
            throw new ArgumentNullException(paramName);
        }

        internal static void ThrowArgumentOutOfRangeException(string paramName, object actualValue, string message)
        {
            throw new ArgumentOutOfRangeException(paramName, actualValue, message);
        }
    }
}
