/*
 * Decides whether a move from previousState to currentState qualifies.
 */
using DorlaTor.Core.Vpn;

namespace VpnStateDelegates
{
	internal delegate bool VpnStateTransitionPredicate(VPNConnectionState currentState, VPNConnectionState previousState);
}
