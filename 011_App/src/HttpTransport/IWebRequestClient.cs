/*
 * Splits an HTTP exchange into steps: create a request from a string, write a string body, then
 * get the response. The body has to be written before the response is requested.
 */
using System.Net;

namespace HttpTransport
{
    public interface IWebRequestClient
    {
        HttpWebRequest CreateRequest(string value);

        void WriteRequestBody(HttpWebRequest request, string value);

        HttpWebResponse GetResponse(HttpWebRequest request);
    }
}
