using System;

namespace DorlaTor.Core.NamedPipesIpc
{
    /// <summary>
    /// Raised on the client when the server's handler of a call threw; only the exception's type
    /// name and message cross the pipe.
    /// </summary>
    public class IpcMethodThrownException : Exception
    {
        public IpcMethodThrownException(string thrownExceptionTypeName, string message)
            : base($"{thrownExceptionTypeName}: {message}")
        {
            ThrownExceptionTypeName = thrownExceptionTypeName;
        }

        public string ThrownExceptionTypeName { get; }
    }
}
