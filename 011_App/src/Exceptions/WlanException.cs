/*
 * Defines an exception type with one public boolean field, false by default.
 */
namespace Exceptions {
    using System;

    public class WlanException : Exception {
        public bool IsRetryable = false;
    }
}
