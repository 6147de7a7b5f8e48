/*
 * Exception type whose three constructors pass the optional message and inner exception straight
 * to the base Exception.
 */
using System;

namespace Failures
{
    public class ServiceException : Exception
    {
        public ServiceException() : base() { }

        public ServiceException(string message) : base(message) { }

        public ServiceException(string message, Exception innerException) : base(message, innerException) { }
    }
}
