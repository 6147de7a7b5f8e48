/*
 * Serializable record of one connection's details (status value, server endpoint, policy, port,
 * host name, local and remote IP addresses). Public getters let any caller read it, but the
 * constructor and every setter are internal, so only code in the same assembly creates and fills
 * an instance.
 */
using Policies;
using Servers;
using Profiles;
using System;
using System.Diagnostics;
using System.Net;

namespace ConnectionModels
{
    [Serializable]
    [DebuggerDisplay("ConnectionState = {State}")]
    public sealed class ConnectionInfo
    {
        private RasConnectionStatus profile;
        private ServerEndpoint server;
        private ConnectionPolicy policy;
        private int port;
        private string hostName;
        private IPAddress localAddress;
        private IPAddress remoteAddress;

        /// <summary>
        /// All fields start at their defaults (null references, port 0) and stay so until the
        /// matching internal setter is called.
        /// </summary>
        internal ConnectionInfo()
        {
        }

        public RasConnectionStatus GetProfile()
        {
            return this.profile;
        }

        internal void SetProfile(RasConnectionStatus value)
        {
            this.profile = value;
        }

        public int GetPort()
        {
            return this.port;
        }

        internal void SetPort(int value)
        {
            // The value is stored as given, with no range check.
            this.port = value;
        }

        public string GetHostName()
        {
            return this.hostName;
        }

        internal void SetHostName(string value)
        {
            this.hostName = value;
        }

        public ConnectionPolicy GetPolicy()
        {
            return this.policy;
        }

        internal void SetPolicy(ConnectionPolicy value)
        {
            this.policy = value;
        }

        public IPAddress GetLocalAddress()
        {
            return this.localAddress;
        }

        internal void SetLocalAddress(IPAddress value)
        {
            this.localAddress = value;
        }

        public IPAddress GetRemoteAddress()
        {
            return this.remoteAddress;
        }

        internal void SetRemoteAddress(IPAddress value)
        {
            this.remoteAddress = value;
        }

        public ServerEndpoint GetServer()
        {
            return this.server;
        }

        internal void SetServer(ServerEndpoint value)
        {
            this.server = value;
        }
    }
}
