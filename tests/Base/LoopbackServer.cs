using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Tests
{
    /// <summary>
    /// A backend on a free loopback port, standing for the vendor's servers: each request is
    /// answered with the status and JSON body the test's handler gives for it.
    /// </summary>
    internal sealed class LoopbackServer : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();

        /// <summary>The server's address, http://127.0.0.1:port (no trailing slash).</summary>
        public readonly string Url;

        public LoopbackServer(Func<HttpListenerContext, (int Status, string Body)> answer)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}";
            probe.Stop();
            listener.Prefixes.Add(Url + "/");
            listener.Start();
            _ = Task.Run(async () =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    try
                    {
                        context = await listener.GetContextAsync();
                    }
                    catch (Exception)
                    {
                        return;
                    }

                    var (status, body) = answer(context);
                    context.Response.StatusCode = status;
                    if (body != null)
                    {
                        byte[] bytes = Encoding.UTF8.GetBytes(body);
                        context.Response.ContentType = "application/json";
                        context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                    }
                    context.Response.Close();
                }
            });
        }

        public void Dispose() => listener.Close();
    }
}
