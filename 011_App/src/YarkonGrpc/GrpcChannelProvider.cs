using Grpc.Core;
using Grpc.Net.Client;
using Grpc.Net.Client.Configuration;
using NLog;
using DorlaTor.Core;
using System;
using System.Net.Http;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using ConfigurationManager = DorlaTor.Core.ConfigurationManager;

#nullable disable
namespace YarkonGrpc
{
    public class GrpcChannelProvider
    {
        private static NLog.Logger Logger;
        private GrpcChannel channel;

        public GrpcChannel GetChannel() => this.channel;

        private void SetChannel(GrpcChannel value) => this.channel = value;

        /// <summary>
        /// True both before Connect and after a failed Connect.
        /// </summary>
        public bool HasNoChannel() => (object)this.GetChannel() == null;

        private string ReplacePort(string url, int targetPort)
        {
            Uri uri = new Uri(url);
            if (uri.Port == targetPort)
                return url;
            // Rebuilding from scheme and host drops any path and query in the configured address.
            return $"{uri.Scheme}://{uri.Host}:{targetPort}";
        }

        public void Connect()
        {
            try
            {
                string cert = YarkonServerCertificateCheck.GetCertificatePEM();
                string publicKeyPem = YarkonServerCertificateCheck.GetPublicKeyPEM();
                // Called for its side effects only; its return value is not used.
                YarkonServerCertificateCheck.SetPublicKey();
                X509Certificate2 x509Certificate2 = X509Certificate2.CreateFromPem(cert.AsSpan(), publicKeyPem.AsSpan());
                X509Certificate2 x509Certificate2_1 = x509Certificate2;
                // Round-trips through a PFX export so the certificate is rebuilt from a persisted
                // form for the TLS handshake; the temporary certificate is then disposed.
                x509Certificate2 = new X509Certificate2(x509Certificate2.Export(X509ContentType.Pfx));
                x509Certificate2_1.Dispose();
                HttpClientHandler httpClientHandler = new HttpClientHandler();
                httpClientHandler.ClientCertificates.Add((X509Certificate)x509Certificate2);
                // Accepts the server only when the platform reports no SSL policy errors.
                httpClientHandler.ServerCertificateCustomValidationCallback = (Func<HttpRequestMessage, X509Certificate2, X509Chain, SslPolicyErrors, bool>)(object)Delegate.Combine((Delegate)httpClientHandler.ServerCertificateCustomValidationCallback, (Delegate)(Func<HttpRequestMessage, X509Certificate2, X509Chain, SslPolicyErrors, bool>)delegate(HttpRequestMessage sender, X509Certificate2 cert2, X509Chain chain, SslPolicyErrors sslPolicyErrors)
                {
                    return sslPolicyErrors == SslPolicyErrors.None;
                });
                MethodConfig defaultMethodConfig = new MethodConfig()
                {
                    Names = {
            MethodName.Default
          },
                    RetryPolicy = (RetryPolicy)null
                };
                string setting = ConfigurationManager.AppSettings["Yarkon.Address"];
                // Forces port 50051 unless the configured URL already uses it.
                string url = this.ReplacePort(setting, 50051);
                // Any "-443" text left in the host part is removed after the port swap.
                url = url.Replace("-443", "");
                GrpcChannelProvider.Logger.Info("Creating gRPC connection with Yarkon server at " + url);
                GrpcChannel grpcChannel = GrpcChannel.ForAddress(url, new GrpcChannelOptions()
                {
                    HttpHandler = (HttpMessageHandler)httpClientHandler,
                    ServiceConfig = new ServiceConfig()
                    {
                        MethodConfigs = {
              defaultMethodConfig
            }
                    }
                });
                this.SetChannel(grpcChannel);
            }
            catch (Exception ex)
            {
                // Failures are logged and swallowed; the channel stays null, so callers should
                // check HasNoChannel.
                GrpcChannelProvider.Logger.Error(ex, "Failed to create gRPC connection with Yarkon server");
            }
        }

        /// <summary>
        /// Each call gets a 3-second deadline, measured from when these options are created.
        /// </summary>
        public CallOptions CreateCallOptions() => new CallOptions(deadline: new DateTime?(DateTime.UtcNow.AddSeconds(3.0)));

        static GrpcChannelProvider()
        {
            GrpcChannelProvider.Logger = LogManager.GetCurrentClassLogger();
        }
    }
}
