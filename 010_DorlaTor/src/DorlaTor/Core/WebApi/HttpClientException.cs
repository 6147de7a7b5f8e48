using System;
using System.Net;

namespace DorlaTor.Core.WebApiInterface
{
    /// <summary>
    /// A failed backend call: either the server answered with an error status (HttpStatus holds
    /// it) or no answer came at all (NetworkIssue).
    /// </summary>
    public class HttpClientException : Exception
    {
        public HttpClientException(HttpStatusCode httpStatus, string message)
            : base(message)
        {
            HttpStatus = httpStatus;
        }

        public HttpClientException(string message, Exception innerException)
            : base(message, innerException)
        {
            NetworkIssue = true;
        }

        public HttpStatusCode? HttpStatus { get; }

        public bool NetworkIssue { get; }
    }
}
