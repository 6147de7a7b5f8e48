#pragma warning disable 1591
namespace HttpTransport {
    using System;
    using System.Net;

    /// <summary>
    /// Default http wrapper.
    /// </summary>
    public class HttpRequestFactory : IHttpTransport {
        /// <summary>
        /// Creates a <see cref="WebRequest"/> initialized with the specified URI.
        /// </summary>
        /// <param name="uri">The URI that identifies the Internet resource.</param>
        /// <returns>
        /// A <see cref="WebRequest"/> for the specified URI.
        /// </returns>
        /// <exception cref="NotSupportedException">URI scheme is not supported (not HTTP).</exception>
        public HttpWebRequest CreateRequest(string uri) {
            // The cast throws InvalidCastException for non-HTTP schemes such as ftp or file.
            return (HttpWebRequest)WebRequest.Create(uri);
        }

        /// <summary>
        /// Sets the method.
        /// </summary>
        /// <param name="httpWebRequest">The HTTP web request.</param>
        /// <param name="method">The method.</param>
        public void WriteRequestBody(HttpWebRequest httpWebRequest, string method) {
            // Only the method is set; no body is written.
            httpWebRequest.Method = method;
        }

        /// <summary>
        /// Gets the response.
        /// </summary>
        /// <param name="httpWebRequest">The HTTP web request.</param>
        /// <returns>
        /// Response from the remote host.
        /// </returns>
        public HttpWebResponse GetResponse(HttpWebRequest httpWebRequest) {
            // Sync call; non-success status codes throw WebException rather than returning a
            // response.
            return (HttpWebResponse)httpWebRequest.GetResponse();
        }
    }
}
#pragma warning restore 1591
