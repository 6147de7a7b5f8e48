/*
 * Creates gRPC channels whose TLS layer presents the SDP client certificates and accepts the
 * server only when CertificateValidator approves its chain against the loaded SDP root
 * thumbprints. CreatePinnedChannel checks that both certificates and thumbprints are present and
 * returns null otherwise. It then wraps the handler from CreatePinnedHandler in a channel carrying
 * the caller's method config. The handler's connect callback resolves hosts through
 * CustomDnsClient and opens the TCP socket itself. DescribeClientCertificateState only produces
 * log text for the deferred case.
 */
using CertificateValidation;
using Grpc.Net.Client;
using NLog;
using DorlaTor.Core.Misc.Dns;
using DorlaTor.Core.Sdp;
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
using ProtocolType = System.Net.Sockets.ProtocolType;

namespace YarkonChannels
{
    /// <summary>
    /// Builds mTLS gRPC channels to the Yarkon server, pinned to the SDP root certificates.
    /// </summary>
    internal static class YarkonChannelFactory
    {
        /// <summary>
        /// Builds the Yarkon gRPC channel with the SDP client certificate. Returns null when no client
        /// certificate or no root thumbprint is loaded yet.
        /// </summary>
        public static GrpcChannel CreatePinnedChannel(
            SdpCertificates sdpCertificates,
            string address,
            Grpc.Net.Client.Configuration.MethodConfig methodConfig,
            NLog.Logger log)
        {
            // A null certificates object, a null list or an empty list all defer creation, and the
            // log line explains why using the certificate file's state on disk.
            if (sdpCertificates?.ClientCertificates == null || sdpCertificates.ClientCertificates.Count == 0)
            {
                log?.Info("Deferring Yarkon channel creation: " + DescribeClientCertificateState(sdpCertificates));
                return null;
            }

            var expectedRootThumbprints = sdpCertificates.RootThumbprints;
            // Without root thumbprints there is nothing to pin against, so no channel is built and
            // the caller gets null.
            if (expectedRootThumbprints == null || expectedRootThumbprints.Count == 0)
            {
                log?.Warn("SDP root certificate not loaded; cannot pin Yarkon channel.");
                return null;
            }

            var handler = CreatePinnedHandler(sdpCertificates, expectedRootThumbprints, log);

            // DisposeHttpClient makes the channel dispose the handler along with itself. The
            // single method config applies to every method matched by its Names entry.
            return GrpcChannel.ForAddress(address, new GrpcChannelOptions
            {
                HttpHandler = handler,
                DisposeHttpClient = true,
                ServiceConfig = new Grpc.Net.Client.Configuration.ServiceConfig { MethodConfigs = { methodConfig } }
            });
        }

        /// <summary>
        /// Connections are recycled after five minutes, so each replacement connection passes
        /// through the connect callback again, including DNS resolution.
        /// </summary>
        private static readonly TimeSpan YarkonMtlsPooledConnectionLifetime = TimeSpan.FromMinutes(5);
        private static readonly TimeSpan YarkonMtlsConnectTimeout = TimeSpan.FromSeconds(30);

        /// <summary>
        /// Builds the HTTP handler: bounded connection lifetime and connect timeout, the SDP client
        /// certificate, server chain validation against the pinned roots, and a connect callback
        /// that resolves the host through the custom DNS client.
        /// </summary>
        internal static SocketsHttpHandler CreatePinnedHandler(
            SdpCertificates sdpCertificates,
            IReadOnlyCollection<string> expectedRootThumbprints,
            NLog.Logger log)
        {
            // EnableMultipleHttp2Connections lets the handler open extra HTTP/2 connections once
            // one connection's concurrent stream limit is reached. Client certificates are copied
            // into a new collection.
            return new SocketsHttpHandler
            {
                PooledConnectionLifetime = YarkonMtlsPooledConnectionLifetime,
                ConnectTimeout = YarkonMtlsConnectTimeout,
                EnableMultipleHttp2Connections = true,
                SslOptions = new SslClientAuthenticationOptions
                {
                    ClientCertificates = new X509CertificateCollection(sdpCertificates.ClientCertificates),
                    RemoteCertificateValidationCallback = (_, cert, chain, sslPolicyErrors) =>
                    {
                        // The sender is ignored; the decision rests only on the chain, the policy
                        // errors and the pinned thumbprints.
                        return CertificateValidator.ValidateCertificateChain(expectedRootThumbprints, chain, sslPolicyErrors, log);
                    }
                },
                ConnectCallback = (context, cancellationToken) => OpenYarkonPinnedTcpStreamAsync(context, log, cancellationToken)
            };
        }

        /// <summary>
        /// Resolves the host through the custom DNS client and opens a TCP connection to one of the
        /// returned addresses.
        /// </summary>
        private static async System.Threading.Tasks.ValueTask<Stream> OpenYarkonPinnedTcpStreamAsync(
            SocketsHttpConnectionContext context,
            NLog.Logger logger,
            CancellationToken cancellationToken)
        {
            string host = context.DnsEndPoint.Host;
            int port = context.DnsEndPoint.Port;

            logger?.Info("Yarkon connect: resolving host={Host} port={Port}", host, port);

            var addresses = await CustomDnsClient.ResolveAsync(
                    host,
                    null,
                    10000,
                    false,
                    true,
                    true,
                    true,
                    cancellationToken)
                .ConfigureAwait(false);

            // Checks cancellation after resolution so that a cancelled request does not go on to
            // open a socket.
            cancellationToken.ThrowIfCancellationRequested();

            if (addresses == null || addresses.Count == 0)
            {
                logger?.Warn("Yarkon DNS returned no addresses for host={Host}", host);
                // A null or empty result reaches the handler as a HostNotFound socket error.
                throw new SocketException((int)SocketError.HostNotFound);
            }

            logger?.Info("Yarkon DNS resolved: host={Host} count={Count} addresses={Addresses}",
                         host, addresses.Count, string.Join(", ", addresses));

            var socket = new Socket(SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
            try
            {
                // Connects to the resolved addresses in order until one succeeds; RemoteEndPoint
                // then records which address that was.
                await socket.ConnectAsync(addresses.ToArray(), port, cancellationToken)
                    .ConfigureAwait(false);

                var connectedIp = ((IPEndPoint)socket.RemoteEndPoint).Address;
                logger?.Info("Yarkon TCP connected: host={Host} -> {Ip}:{Port}", host, connectedIp, port);

                // The stream owns the socket, so disposing the stream closes it. In the catch
                // blocks no stream exists yet, so the socket is disposed there directly.
                return new NetworkStream(socket, ownsSocket: true);
            }
            catch (OperationCanceledException)
            {
                // Cancellation is rethrown without a warning; other failures are logged before
                // being rethrown.
                socket.Dispose();
                throw;
            }
            catch (Exception e)
            {
                logger?.Warn(e, "Yarkon TCP connect failed: host={Host} port={Port}", host, port);
                socket.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Distinguishes five cases: no certificate object, a missing file, an empty file, an
        /// exception while inspecting the path (such as a null or invalid path), and a non-empty
        /// file that is not loaded.
        /// </summary>
        internal static string DescribeClientCertificateState(SdpCertificates sdpCertificates)
        {
            if (sdpCertificates == null)
            {
                return "no SDP certificate object exists in this process yet.";
            }

            string certPath = sdpCertificates.ClientCrtFilePath;
            try
            {
                var info = new FileInfo(certPath);
                if (!info.Exists)
                {
                    return $"no device certificate file on disk at {certPath}.";
                }

                if (info.Length == 0)
                {
                    return $"device certificate file at {certPath} is empty.";
                }
            }
            catch (Exception ex)
            {
                return $"device certificate file at {certPath} is unreadable: {ex.GetType().Name}";
            }

            return $"device certificate file at {certPath} is present but not loaded (DPAPI or load failure).";
        }
    }
}
