/*
 * Declares a predicate over the current and previous VPN connection states.
 */
using DorlaTor.Core.Vpn;

namespace VpnStateFilters;

internal delegate bool ConnectionStateFilter(VPNConnectionState currentState, VPNConnectionState previousState);
