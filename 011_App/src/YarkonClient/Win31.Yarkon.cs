using System;
using System.Net.Http;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Grpc.Core;
using Grpc.Net.Client;
using Grpc.Net.Client.Configuration;
using NLog;
using DorlaTor.Core;

namespace YarkonClient
{
    /// <summary>
    /// Builds a mutual-TLS gRPC channel; Channel stays null if any step fails.
    /// </summary>
    class YarkonGrpcConnector
    {
        private static Logger Log = LogManager.GetCurrentClassLogger();

        private GrpcChannel channel;

        public GrpcChannel Channel
        {
            get { return channel; }
            private set { channel = value; }
        }

        public bool IsChannelMissing()
        {
            return Channel == null;
        }

        public void Connect()
        {
            try
            {
                var crt = CertificateStore.CertificateSettings.GetClientCertificatePem();
                var key = CertificateStore.CertificateSettings.GetClientKeyPem();
                // Stored client credentials are cleared once read, so a second Connect call
                // depends on them being stored again.
                CertificateStore.CertificateSettings.ClearClientCredentials();

                var certTemp = X509Certificate2.CreateFromPem(crt, key);
                // Re-imports the PEM pair through a PFX export, so the key sits in a form the TLS
                // handler can use for client auth.
                var cert = new X509Certificate2(certTemp.Export(X509ContentType.Pfx));
                certTemp.Dispose();

                var httpHandler = new HttpClientHandler();
                httpHandler.ClientCertificates.Add(cert);
                // Accepts the server only when standard chain and name validation report no
                // errors.
                httpHandler.ServerCertificateCustomValidationCallback += (sender, cert, chain, sslPolicyErrors) =>
                {
                    return sslPolicyErrors == SslPolicyErrors.None;
                };

                // Every method gets at most two attempts, retrying only on Unavailable after a
                // backoff of about one second.
                var retryPolicyMethodConfig = new MethodConfig
                {
                    Names = { MethodName.Default },
                    RetryPolicy = new RetryPolicy
                    {
                        MaxAttempts = 2,
                        InitialBackoff = TimeSpan.FromSeconds(1),
                        MaxBackoff = TimeSpan.FromSeconds(5),
                        BackoffMultiplier = 1.5,
                        RetryableStatusCodes = { StatusCode.Unavailable }
                    }
                };
            
                // The address comes from app settings; a missing entry makes this throw, and the
                // catch below logs it.
                var yarkonChannel = GrpcChannel.ForAddress(ConfigurationManager.AppSettings["Yarkon.Address"],
                    new GrpcChannelOptions
                    {
                        HttpHandler = httpHandler,
                        ServiceConfig = new ServiceConfig { MethodConfigs = { retryPolicyMethodConfig } }
                    });

                Channel = yarkonChannel;
            }
            catch (System.Exception e)
            {
                Log.Error(e, "Failed to create gRPC connection with Yarkon server");
            }
        }
    }
}
