/*
 * Creates a gRPC channel to the configured Yarkon address through YarkonChannelFactory, with a
 * retry policy, and exposes it to callers. Channel stays null until the factory returns a channel;
 * IsChannelMissing reports that so a caller can run CreateChannel again.
 */
using Grpc.Net.Client;
using NLog;
using DorlaTor.Core.Sdp;
using DorlaTor.Core;
using System;
using YarkonChannels;
using ConfigurationManager = DorlaTor.Core.ConfigurationManager;

namespace YarkonClient
{
    /// <summary>
    /// Holds the mTLS gRPC channel to the Yarkon server, created with a retry policy.
    /// </summary>
    public class YarkonGrpcClient
    {
        private static NLog.Logger Logger = LogManager.GetCurrentClassLogger();

        private readonly SdpCertificates _sdpCertificates;
        public GrpcChannel Channel { get; private set; }
        public YarkonGrpcClient(SdpCertificates sdpCertificates)
        {
            _sdpCertificates = sdpCertificates;
        }
        public bool IsChannelMissing()
        {
            return Channel == null;
        }

        public void CreateChannel()
        {
            try
            {
                // Applies to all methods. A call failing with Unavailable is retried once, since
                // MaxAttempts counts the first attempt, with backoff starting at one second and
                // capped at five.
                var methodConfig = new Grpc.Net.Client.Configuration.MethodConfig
                {
                    Names = { Grpc.Net.Client.Configuration.MethodName.Default },
                    RetryPolicy = new Grpc.Net.Client.Configuration.RetryPolicy
                    {
                        MaxAttempts = 2,
                        InitialBackoff = TimeSpan.FromSeconds(1),
                        MaxBackoff = TimeSpan.FromSeconds(5),
                        BackoffMultiplier = 1.5,
                        RetryableStatusCodes = { Grpc.Core.StatusCode.Unavailable }
                    }
                };

                // The address is used as read, with no port normalization.
                string address = ConfigurationManager.AppSettings["Yarkon.Address"];

                Logger.Info("Creating gRPC connection to Yarkon server at: " + address);

                Channel = YarkonChannelFactory.CreatePinnedChannel(
                    _sdpCertificates, address, methodConfig, Logger);
            }
            catch (Exception exception)
            {
                // The exception is logged and swallowed, leaving Channel at its previous value.
                Logger.Error(exception, "Failed to create gRPC connection with Yarkon server");
            }
        }
    }
}
