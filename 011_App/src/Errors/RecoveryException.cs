/*
 * Exception subclass that carries only a message and adds no data.
 */
using System;

namespace Errors
{
    internal class RecoveryException : Exception
    {
        public RecoveryException(string message) : base(message) { }
    }
}
