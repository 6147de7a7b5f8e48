using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;

namespace DorlaTor.Core
{
    /// <summary>
    /// The machine's network adapters. The cached list is read again after the system reports an
    /// address or availability change; Dispose stops listening for those changes.
    /// </summary>
    public static class NetworkInterfaceProvider
    {
        private static readonly object SyncRoot = new object();
        private static NetworkInterface[] cachedInterfaces;
        private static INetworkAdapter[] cachedAdapters;
        private static bool listening;

        public static IEnumerable<NetworkInterface> GetAllNetworkInterfacesWithCache()
        {
            lock (SyncRoot)
            {
                Listen();
                return cachedInterfaces ??= NetworkInterface.GetAllNetworkInterfaces();
            }
        }

        public static IEnumerable<INetworkAdapter> GetAllNetworkAdaptersWithCache()
        {
            lock (SyncRoot)
            {
                Listen();
                return cachedAdapters ??= ToAdapters(cachedInterfaces ??= NetworkInterface.GetAllNetworkInterfaces());
            }
        }

        public static IEnumerable<INetworkAdapter> GetAllNetworkAdaptersFresh()
        {
            return ToAdapters(NetworkInterface.GetAllNetworkInterfaces());
        }

        public static void Dispose()
        {
            lock (SyncRoot)
            {
                if (listening)
                {
                    NetworkChange.NetworkAddressChanged -= OnNetworkChanged;
                    NetworkChange.NetworkAvailabilityChanged -= OnNetworkChanged;
                    listening = false;
                }
                Invalidate();
            }
        }

        private static INetworkAdapter[] ToAdapters(IEnumerable<NetworkInterface> interfaces)
        {
            return interfaces.Select(i => (INetworkAdapter)new NetworkAdapter(i)).ToArray();
        }

        private static void Listen()
        {
            if (!listening)
            {
                NetworkChange.NetworkAddressChanged += OnNetworkChanged;
                NetworkChange.NetworkAvailabilityChanged += OnNetworkChanged;
                listening = true;
            }
        }

        private static void OnNetworkChanged(object sender, EventArgs e)
        {
            lock (SyncRoot)
            {
                Invalidate();
            }
        }

        private static void Invalidate()
        {
            cachedInterfaces = null;
            cachedAdapters = null;
        }
    }
}
