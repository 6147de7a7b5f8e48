namespace HttpTransport {
    using System.Net;

    /// <summary>
    /// Creates and sends the web requests of the agent update download. HttpRequestFactory
    /// implements it.
    /// </summary>
    public interface IHttpTransport {
        HttpWebRequest CreateRequest(string uri);

        void WriteRequestBody(HttpWebRequest httpWebRequest, string method);

        HttpWebResponse GetResponse(HttpWebRequest httpWebRequest);
    }
}
