using System;

namespace DorlaTor.Core.SwgAlwaysOn.Exceptions
{
    /// <summary>
    /// A state the SWG module reports, carried as an exception; the message is optional.
    /// </summary>
    public class SwgStateException : Exception
    {
        public SwgStateException(string message = null) : base(message)
        {
        }
    }
}
