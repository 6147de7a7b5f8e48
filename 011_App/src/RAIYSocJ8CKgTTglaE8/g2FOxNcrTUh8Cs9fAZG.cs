using System;

namespace RAIYSocJ8CKgTTglaE8
{
    /// <summary>
    /// Argument checks of the locked item list (ItemCollections/SynchronizedItemList.cs): each one
    /// throws, so the caller's next line runs only with a valid argument.
    /// </summary>
    internal static class g2FOxNcrTUh8Cs9fAZG
    {
        internal static void wSKcNVr02q(string paramName)
        {
            throw new ArgumentNullException(paramName);
        }

        internal static void OjMc2BYYd0(string paramName, object actualValue, string message)
        {
            throw new ArgumentOutOfRangeException(paramName, actualValue, message);
        }
    }
}
