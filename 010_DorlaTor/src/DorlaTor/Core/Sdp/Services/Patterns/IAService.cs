using DorlaTor.Core.Sdp.Models;
using System;
using System.Threading.Tasks;

namespace DorlaTor.Core.Sdp.Services.Patterns
{
    /// <summary>
    /// A service connection (a VPN protocol to one network) that the agent opens through the SDP
    /// channel.
    /// </summary>
    public interface IAService
    {
        string ServiceType { get; }

        string NetworkId { get; }

        /// <summary>
        /// When set, the service connection is closed as soon as the SDP opens it.
        /// </summary>
        bool CloseSdpServiceAfterOpening { get; set; }

        /// <summary>
        /// The SDP opened the service connection.
        /// </summary>
        event EventHandler<ServiceConnectionState> Opened;

        /// <summary>
        /// The SDP refused or closed the service connection.
        /// </summary>
        event EventHandler<ServiceConnectionError> ClosedBySdpc;

        Task Open(string domainName);
    }
}
