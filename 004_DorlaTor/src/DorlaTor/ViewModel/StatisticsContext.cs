/*
 * Bundles sign-in, internet, trusted-network and VPN flags into one immutable value that decides
 * which statistics rows are shown. From folds sign-in into the trusted and VPN flags, so a
 * signed-out user never counts as trusted or connected.
 */
using DorlaTor.Core.Vpn;

namespace DorlaTor.ViewModel
{
    internal readonly record struct StatisticsContext(
        bool IsSignedIn,
        bool HasInternetAccess,
        bool IsTrustedNetwork,
        bool IsVpnConnected)
    {
        /// <summary>Determines whether a row governed by <paramref name="rule"/> should currently be shown.</summary>
        public bool IsVisible(RowVisibility rule) => rule switch
        {
            RowVisibility.SignedIn => IsSignedIn,
            RowVisibility.VpnConnected => IsVpnConnected,
            RowVisibility.TrustedNetwork => IsTrustedNetwork && !IsVpnConnected,
            RowVisibility.InternetAccess => HasInternetAccess,
            RowVisibility.Always => true,
            _ => false,
        };

        /// <summary>
        /// Example: signed out with a Connected VPN state gives IsVpnConnected false, hiding
        /// VpnConnected rows.
        /// </summary>
        public static StatisticsContext From(
            bool isSignedIn, bool hasInternetAccess, bool isTrustedNetwork, VPNConnectionState vpnConnectionState) =>
            new(
                IsSignedIn: isSignedIn,
                HasInternetAccess: hasInternetAccess,
                IsTrustedNetwork: isSignedIn && isTrustedNetwork,
                IsVpnConnected: isSignedIn && vpnConnectionState == VPNConnectionState.Connected);
    }
}
