/*
 * Builds a gRPC channel that authenticates with SDP client certificates and accepts the server
 * only when CertificateChainValidator approves its chain against the expected root thumbprints.
 * Its TCP connections are opened through CustomDnsClient instead of the system resolver.
 * CreateChannel returns null until both the client certificates and the root thumbprints are
 * loaded, so callers must handle null and try again later. Every new pooled connection goes
 * through ConnectWithCustomDnsAsync.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using Grpc.Core;
using Grpc.Net.Client;
using NLog;
using DorlaTor.Core.Misc.Dns;
using DorlaTor.Core.Sdp;
using GrpcChannel = Grpc.Net.Client.GrpcChannel;
using GrpcChannelOptions = Grpc.Net.Client.GrpcChannelOptions;
using MethodConfig = Grpc.Net.Client.Configuration.MethodConfig;
using ServiceConfig = Grpc.Net.Client.Configuration.ServiceConfig;
using SocketsHttpConnectionContext = System.Net.Http.SocketsHttpConnectionContext;
using SocketsHttpHandler = System.Net.Http.SocketsHttpHandler;
using Socket = System.Net.Sockets.Socket;
using SocketError = System.Net.Sockets.SocketError;
using SocketException = System.Net.Sockets.SocketException;
using SocketType = System.Net.Sockets.SocketType;
using NetworkStream = System.Net.Sockets.NetworkStream;

namespace GrpcChannels
{
    internal static class YarkonChannelFactory
    {
        /// <summary>
        /// Set to five minutes in the static constructor; pooled connections older than this are
        /// not reused, so a fresh DNS lookup and TLS handshake happen at least that often.
        /// </summary>
        private static readonly TimeSpan ConnectionLifetime;

        public static GrpcChannel CreateChannel(SdpCertificates certificates, string address, MethodConfig methodConfig, Logger logger)
        {
            if (certificates?.ClientCertificates == null || certificates.ClientCertificates.Count == 0)
            {
                logger?.Info("SDP client certificate not yet available; deferring Yarkon channel creation.");
                return null;
            }
            // The validation delegate captures this collection, so it is used for every handshake
            // on the channel.
            IReadOnlyCollection<string> expectedRootThumbprints = certificates.RootThumbprints;
            if (expectedRootThumbprints == null || expectedRootThumbprints.Count == 0)
            {
                logger?.Warn("SDP root certificate not loaded; cannot pin Yarkon channel.");
                return null;
            }
            // EnableMultipleHttp2Connections lets the handler open another HTTP/2 connection when
            // one reaches its concurrent-stream limit.
            SocketsHttpHandler handler = new SocketsHttpHandler
            {
                PooledConnectionLifetime = ConnectionLifetime,
                EnableMultipleHttp2Connections = true,
                SslOptions = new SslClientAuthenticationOptions
                {
                    ClientCertificates = new X509CertificateCollection((X509CertificateCollection)(object)certificates.ClientCertificates),
                    RemoteCertificateValidationCallback = delegate (object sender, X509Certificate cert, X509Chain chain, SslPolicyErrors sslPolicyErrors)
                    {
                        // The decision uses only the chain and the policy errors; the sender and
                        // leaf certificate arguments are ignored.
                        return CertificateChainValidator.fqsgqCYXVEl(expectedRootThumbprints, chain, sslPolicyErrors, logger);
                    }
                },
                ConnectCallback = (SocketsHttpConnectionContext context, CancellationToken cancellationToken) => ConnectWithCustomDnsAsync(context, logger, cancellationToken)
            };
            // DisposeHttpClient makes disposing the channel also release the handler and its
            // connections, and the single method config is the only per-method policy in the
            // service config.
            return GrpcChannel.ForAddress(address, new GrpcChannelOptions
            {
                HttpHandler = handler,
                DisposeHttpClient = true,
                ServiceConfig = new ServiceConfig
                {
                    MethodConfigs = { methodConfig }
                }
            });
        }

        static YarkonChannelFactory()
        {
            ConnectionLifetime = TimeSpan.FromMinutes(5.0);
        }

        private static async ValueTask<Stream> ConnectWithCustomDnsAsync(SocketsHttpConnectionContext context, Logger logger, CancellationToken ct)
        {
            string host = context.DnsEndPoint.Host;
            int port = context.DnsEndPoint.Port;
            logger?.Info("Yarkon connect: resolving host={Host} port={Port}", host, port);
            // The token goes into the resolver and is checked again afterward, so a cancel during
            // resolution ends as OperationCanceledException and not as a DNS failure.
            List<IPAddress> list = await CustomDnsClient.ResolveAsync(host, null, 10000, false, true, true, true, ct).ConfigureAwait(continueOnCapturedContext: false);
            ct.ThrowIfCancellationRequested();
            if (list == null || list.Count == 0)
            {
                logger?.Warn("Yarkon DNS returned no addresses for host={Host}", host);
                // SocketException 11001 is the Windows host-not-found code, so the HTTP stack sees
                // an ordinary failed name lookup.
                throw new SocketException(11001);
            }
            logger?.Info("Yarkon DNS resolved: host={Host} count={Count} addresses={Addresses}", host, list.Count, string.Join(", ", list));
            // Without an address family the socket is dual-mode where IPv6 is available, so it can
            // take both IPv4 and IPv6 results. ConnectAsync tries the addresses in order until one
            // answers, and NoDelay turns off Nagle batching for small gRPC frames.
            Socket socket = new Socket(SocketType.Stream, ProtocolType.Tcp)
            {
                NoDelay = true
            };
            try
            {
                await socket.ConnectAsync(list.ToArray(), port, ct).ConfigureAwait(continueOnCapturedContext: false);
                IPAddress address = ((IPEndPoint)socket.RemoteEndPoint).Address;
                logger?.Info("Yarkon TCP connected: host={Host} -> {Ip}:{Port}", host, address, port);
                // The stream owns the socket, so when the HTTP stack disposes the stream the
                // socket closes too.
                return new NetworkStream(socket, ownsSocket: true);
            }
            catch (OperationCanceledException)
            {
                socket.Dispose();
                throw;
            }
            catch (Exception exception)
            {
                logger?.Warn(exception, "Yarkon TCP connect failed: host={Host} port={Port}", new object[2] { host, port });
                socket.Dispose();
                throw;
            }
        }
    }
}
