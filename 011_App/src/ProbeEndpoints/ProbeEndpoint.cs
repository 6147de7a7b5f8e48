/*
 * Holds one probe target as an IP address, port and path, and precomputes the HTTPS URI used to
 * dial it. The constructor rejects invalid input before any field is set, so a built instance
 * always has a usable URI.
 */
using System;
using System.Net;
using System.Net.Sockets;

namespace ProbeEndpoints
{
    /// <summary>
    /// Egress probe endpoint. Each entry is dialed by IP, never by hostname.
    /// </summary>
    public sealed class ProbeEndpoint
    {
        private readonly IPAddress address;
        private readonly int port;
        private readonly string path;
        private readonly Uri uri;

        public IPAddress GetAddress() => address;

        public int GetPort() => port;

        public string GetPath() => path;

        public Uri GetUri() => uri;

        public ProbeEndpoint(IPAddress ip, int port, string path)
        {
            if (ip == null)
            {
                throw new ArgumentNullException(nameof(ip));
            }

            if (path == null)
            {
                throw new ArgumentNullException(nameof(path));
            }

            if (port < 1 || port > 65535)
            {
                throw new ArgumentOutOfRangeException(nameof(port), port, "Port must be 1-65535.");
            }

            // Requiring a leading slash lets the path be appended directly after the port to form
            // a well-formed URI.
            if (!path.StartsWith("/", StringComparison.Ordinal))
            {
                throw new ArgumentException("Path must start with '/'.", nameof(path));
            }

            address = ip;
            this.port = port;
            this.path = path;
            string host = ip.AddressFamily == AddressFamily.InterNetworkV6 ? $"[{ip}]" : ip.ToString();
            uri = new Uri($"https://{host}:{port}{path}");
        }
    }
}
