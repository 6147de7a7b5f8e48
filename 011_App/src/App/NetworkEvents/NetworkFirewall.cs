/*
 * Contract for checking whether the current network is trusted and signalling when a trusted one
 * disconnects.
 */
using System;

namespace App.NetworkEvents
{
    public interface NetworkFirewall
    {
        bool IsConnectedToTrustedNetwork();

        event EventHandler OnTrustedNetworkDisconnected;

        bool IsNetworkTrusted { get; }
    }
}
