using System.Net;

namespace WebRequests
{
    /// <summary>
    /// Creates HTTP requests through WebRequest, so that request creation can be replaced through
    /// IHttpTransport.
    /// </summary>
    public class WindowsHttpClient : HttpTransport.IHttpTransport
    {
        public HttpWebRequest CreateRequest(string url)
        {
            // The cast throws InvalidCastException for URLs whose scheme does not produce an
            // HttpWebRequest.
            return (HttpWebRequest)WebRequest.Create(url);
        }

        public void WriteRequestBody(HttpWebRequest httpWebRequest, string method)
        {
            httpWebRequest.Method = method;
        }

        public HttpWebResponse GetResponse(HttpWebRequest webRequest)
        {
            return (HttpWebResponse)webRequest.GetResponse();
        }
    }
}
