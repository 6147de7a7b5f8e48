using System;

namespace ApiErrors
{
    /// <summary>
    /// An API error, tagged with the guid its thrower gives (null when none).
    /// </summary>
    public class ApiExceptionBase : Exception
    {
        public ApiExceptionBase(string guid)
        {
            Guid = guid;
        }

        public string Guid { get; }
    }
}
