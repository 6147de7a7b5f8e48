/*
 * Holds tunnel, gateway, network, posture and account details as one object filled through object
 * initializers. Every property is init-only, so none can be reassigned once an instance is built.
 * The shared Empty instance leaves each reference and nullable property null and
 * IsRestrictedNetwork false. Nullable value types keep an absent value distinct from defaults such
 * as 0 or false. The alias below makes ProtocolType mean the IPC model type for SelectedProtocol
 * and ActiveProtocol.
 */
using DorlaTor.Core.Ipc.Model;
using DorlaTor.Core.Ipc.Service;
using System;

namespace DorlaTor.ViewModel
{
    using ProtocolType = global::DorlaTor.Core.Ipc.Model.ProtocolType; // DorlaTor.ProtocolType (the older settings window's) would hide it here

    /// <summary>
    /// Immutable snapshot of tunnel and account details.
    /// </summary>
    internal sealed class ConnectionDetailsSnapshot
    {
        /// <summary>
        /// Shared empty instance.
        /// </summary>
        public static ConnectionDetailsSnapshot Empty { get; } = new();

        public string UserFullName { get; init; }
        public string WorkspaceId { get; init; }
        public DateTime? SessionExpiryUtc { get; init; }
        public string AgentVersion { get; init; }
        public DateTime? VersionInstalledAt { get; init; }
        public string EnvironmentHost { get; init; }
        public string GatewayLocation { get; init; }
        public string GatewayCountryCode { get; init; }
        public string PrivateNetworkName { get; init; }
        public string TrustedNetworkName { get; init; }
        public string ConnectedSsid { get; init; }
        public string TunnelIp { get; init; }
        public ProtocolType? SelectedProtocol { get; init; }
        public ProtocolType? ActiveProtocol { get; init; }
        public bool IsRestrictedNetwork { get; init; }
        public SplitMode? SplitMode { get; init; }
        public int? TunnelMtu { get; init; }
        public DpcStatusInfo Posture { get; init; }
        public SwgCertificateStatus? SwgCertificateStatus { get; init; }
        public bool? HasInternetAccess { get; init; }
        public DateTime? InternetAccessPolicyReceivedAtUtc { get; init; }
    }
}
