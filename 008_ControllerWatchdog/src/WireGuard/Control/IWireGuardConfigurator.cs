/*
 * Declares operations that set a WireGuard adapter's name, MTU, allowed IPs and description,
 * enable or disable it, and remove it.
 */
using System;
using System.Collections.Generic;
using Zenrora.WireGuard.API;

namespace WireGuard.Control
{
    public interface IWireGuardConfigurator
    {
        void SetName(ulong adapterHandle, string name);

        void SetMtu(ulong adapterHandle, uint mtu);

        void SetAllowedIps(ulong adapterHandle, IReadOnlyList<WireGuardAllowedIp> allowedIps);

        /// <summary>
        /// This and Remove identify the adapter by its Guid, unlike the other calls, which take the
        /// ulong handle.
        /// </summary>
        void SetDescription(Guid adapterId, string description);

        void Enable(ulong adapterHandle);

        void Disable(ulong adapterHandle);

        void Remove(Guid adapterId);
    }
}
