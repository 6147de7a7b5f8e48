/*
 * Defines handlers for network changes, with a China-mode flag and a callback for when a China
 * license is missing.
 */
using System.Threading;
using System.Threading.Tasks;

namespace VpnCore.Network;

public interface INetworkStateHandler
{
    bool IsInChinaMode { get; }
    /// <summary>
    /// Callers that leave out the network argument get the Ipv4 member.
    /// </summary>
    Task OnNetworkChangedAsync(CancellationToken token, DtT5W1x0Fy0Mdl5FkfA.NuitYlxJ9i40MUBYBan network = DtT5W1x0Fy0Mdl5FkfA.NuitYlxJ9i40MUBYBan.Ipv4);
    bool OnChinaLicenseMissing();
}
