/*
 * Creates a gRPC channel to the Yarkon address, with the port forced to 50051 and no retry policy,
 * through YarkonChannelFactory. It also hands out call options with a three-second deadline.
 * Channel stays null until the factory returns a channel, and IsChannelMissing lets callers retry
 * CreateChannel.
 */
using Grpc.Core;
using Grpc.Net.Client;
using NLog;
using DorlaTor.Core;
using DorlaTor.Core.Sdp;
using System;
using System.Threading;
using YarkonChannels;
using ConfigurationManager = DorlaTor.Core.ConfigurationManager;

namespace YarkonConnector
{
    public class YarkonGrpcConnector
    {
        private static Logger Logger = LogManager.GetCurrentClassLogger();

        private readonly SdpCertificates _sdpCertificates;
        public YarkonGrpcConnector(SdpCertificates sdpCertificates)
        {
            _sdpCertificates = sdpCertificates;
        }
        public GrpcChannel Channel { get; private set; }
        public bool IsChannelMissing()
        {
            return Channel == null;
        }

        public void CreateChannel()
        {
            try
            {
                var methodConfig = new Grpc.Net.Client.Configuration.MethodConfig
                {
                    Names = { Grpc.Net.Client.Configuration.MethodName.Default },
                    RetryPolicy = null
                };

                string yarkonClientYmlAddress = ConfigurationManager.AppSettings["Yarkon.Address"];
                // A null or non-absolute address makes the Uri constructor throw, which the catch
                // below logs.
                string yarkonGrpcAddress = NormalizeYarkonGrpcAddress(yarkonClientYmlAddress, 50051);

                Logger.Info("Creating gRPC connection with Yarkon server at " + yarkonGrpcAddress);

                Channel = YarkonChannelFactory.CreatePinnedChannel(
                    _sdpCertificates, yarkonGrpcAddress, methodConfig, Logger);
            }
            catch (Exception exception)
            {
                Logger.Error(exception, "Failed to create gRPC connection with Yarkon server");
            }
        }

        private string NormalizeYarkonGrpcAddress(string address, int grpcPort)
        {
            var uri = new Uri(address);
            if (uri.Port == grpcPort)
            {
                return address;
            }

            return $"{uri.Scheme}://{uri.Host}:{grpcPort}";
        }

        /// <summary>
        /// The deadline is fixed when this method runs, so options must be built per call; a reused
        /// instance gives later calls less time or an already expired deadline.
        /// </summary>
        public CallOptions CreateCallOptions()
        {
            return new CallOptions(
                 headers: null,
                 deadline: DateTime.UtcNow.AddSeconds(3),
                 cancellationToken: default(CancellationToken));
        }
    }
}
