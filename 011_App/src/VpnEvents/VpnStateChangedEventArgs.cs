/*
 * Event arguments carrying a VPN connection state, set through SetState after construction and
 * read through GetState.
 */
using System;
using DorlaTor.Core.Vpn;

namespace VpnEvents
{
    public class VpnStateChangedEventArgs : EventArgs
    {
        public VPNConnectionState GetState() => state;

        public void SetState(VPNConnectionState value)
        {
            state = value;
        }

        VPNConnectionState state;
    }
}
