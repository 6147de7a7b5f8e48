using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;
using DorlaTor.Core.Extensions;
using NLog;

namespace DorlaTor.Core
{
    /// <summary>
    /// Finds adapters (default route, by name, index, description) and reads and changes their
    /// IP and DNS configuration. Adapter lists come from NetworkInterfaceProvider; the route
    /// lookup, DNS server settings (iphlpapi), DNS suffix search order (WMI, registry) and
    /// metrics (netsh) are Windows calls, which fail elsewhere.
    /// </summary>
    public static class NetworkInterfaceHelper
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        private const string TcpipParametersKeyName = @"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters";
        private const uint DNS_INTERFACE_SETTINGS_VERSION1 = 1;
        private const ulong DNS_SETTING_IPV6 = 0x0001;
        private const ulong DNS_SETTING_NAMESERVER = 0x0002;

        public static INetworkAdapter[] GetAllInterfaces()
        {
            return NetworkInterfaceProvider.GetAllNetworkAdaptersWithCache().ToArray();
        }

        public static INetworkAdapter[] GetAllInterfaces(Func<INetworkAdapter, bool> filter)
        {
            return NetworkInterfaceProvider.GetAllNetworkAdaptersWithCache().Where(filter).ToArray();
        }

        /// <summary>
        /// Reads the adapters afresh until the selector picks one, once a second, at most the
        /// given number of times; then logs the failure message and returns null.
        /// </summary>
        public static INetworkAdapter GetInterface(Func<IEnumerable<INetworkAdapter>, INetworkAdapter> selector, Func<int, string> failureMessage, int retries)
        {
            for (int attempt = 0; attempt < Math.Max(retries, 1); attempt++)
            {
                if (attempt > 0)
                {
                    Thread.Sleep(1000);
                }
                INetworkAdapter adapter = selector(NetworkInterfaceProvider.GetAllNetworkAdaptersFresh());
                if (adapter != null)
                {
                    return adapter;
                }
            }

            Logger.Warn(failureMessage(retries));
            return null;
        }

        /// <summary>With checkExists the lookup is retried until the adapter shows up.</summary>
        public static INetworkAdapter GetInterfaceByName(string name, int retries, bool checkExists)
        {
            return GetInterface(all => all.FirstOrDefault(a => a.Name == name),
                n => $"All {n} retries failed while trying to find network interface by name {name}", checkExists ? retries : 1);
        }

        public static INetworkAdapter GetInterfaceByDescription(string description, bool checkExists, int retries)
        {
            return GetInterface(all => all.FirstOrDefault(a => a.Description == description),
                n => $"All {n} retries failed while trying to find network interface by description {description}", checkExists ? retries : 1);
        }

        public static INetworkAdapter GetInterfaceByIndex(int ipv4Index)
        {
            return NetworkInterfaceProvider.GetAllNetworkAdaptersWithCache().FirstOrDefault(a => a.Ipv4Index == ipv4Index);
        }

        public static INetworkAdapter GetInterfaceByIndexFresh(int ipv4Index)
        {
            return NetworkInterfaceProvider.GetAllNetworkAdaptersFresh().FirstOrDefault(a => a.Ipv4Index == ipv4Index);
        }

        public static bool TryGetNetworkInterfaceIndex(INetworkAdapter adapter, out int index)
        {
            index = adapter?.Ipv4Index ?? -1;
            return index >= 0;
        }

        public static IPAddress GetIpv4Address(this INetworkAdapter adapter)
        {
            return adapter?.UnicastAddresses.FirstOrDefault(a => a.Address.AddressFamily == AddressFamily.InterNetwork)?.Address;
        }

        public static List<IPAddress> GetGatewayAddresses(INetworkAdapter adapter, AddressFamily addressFamily)
        {
            return adapter?.GatewayAddresses.Where(g => g.AddressFamily == addressFamily).ToList() ?? new List<IPAddress>();
        }

        /// <summary>
        /// The adapter Windows sends traffic for the address through (GetBestInterface), from the
        /// cached or a fresh adapter list; null when there is none.
        /// </summary>
        public static INetworkAdapter GetBestInterfaceForAddress(IPAddress address, bool useCache)
        {
            try
            {
                uint destination = BitConverter.ToUInt32(address.MapToIPv4().GetAddressBytes(), 0);
                int error = GetBestInterface(destination, out uint index);
                if (error != 0)
                {
                    Logger.Warn($"GetBestInterface({address}) failed: {error}");
                    return null;
                }
                return useCache ? GetInterfaceByIndex((int)index) : GetInterfaceByIndexFresh((int)index);
            }
            catch (Exception e)
            {
                Logger.Warn(e, $"Cannot find the interface for {address}");
                return null;
            }
        }

        /// <summary>The adapter of the default route.</summary>
        public static INetworkAdapter GetDefaultNetworkAdapter()
        {
            return GetBestInterfaceForAddress(IPAddress.Any, false);
        }

        /// <summary>Every adapter that is up and has an IPv4 default gateway.</summary>
        public static INetworkAdapter[] GetAllDefaultNetworkAdapters()
        {
            return NetworkInterfaceProvider.GetAllNetworkAdaptersFresh()
                .Where(a => a.OperationalStatus == OperationalStatus.Up
                    && a.GatewayAddresses.Any(g => g.AddressFamily == AddressFamily.InterNetwork && !g.Equals(IPAddress.Any)))
                .ToArray();
        }

        /// <summary>The default adapter's IPv4 address, gateway, index and id; index -1 without one.</summary>
        public static (IPAddress adapterIp, IPAddress gatewayIp, int adapterIndex, string adapterId) GetDefaultAdapterInformation()
        {
            INetworkAdapter adapter = GetDefaultNetworkAdapter();
            if (adapter == null)
            {
                return (null, null, -1, null);
            }
            return (GetIpv4Address(adapter), GetGatewayAddresses(adapter, AddressFamily.InterNetwork).FirstOrDefault(), adapter.Ipv4Index, adapter.Id);
        }

        public static (IPAddress gatewayIp, IPAddress adapterIp) GetAdapterInformation(INetworkAdapter adapter)
        {
            return (GetGatewayAddresses(adapter, AddressFamily.InterNetwork).FirstOrDefault(), GetIpv4Address(adapter));
        }

        /// <summary>
        /// True when the adapter still has the index and, where given, the local address and the
        /// gateway it had.
        /// </summary>
        public static bool MatchesPartialConfig(INetworkAdapter adapter, IPAddress localAddress, IPAddress gatewayAddress, int ipv4Index)
        {
            return adapter != null
                && adapter.Ipv4Index == ipv4Index
                && (localAddress == null || adapter.UnicastAddresses.Any(a => a.Address.Equals(localAddress)))
                && (gatewayAddress == null || adapter.GatewayAddresses.Any(g => g.Equals(gatewayAddress)));
        }

        /// <summary>
        /// The default adapter's IPv4 gateway and IPv4 DNS servers, each marked when it lies in the
        /// adapter's own subnet. False when there is no default adapter; valid tells whether it has
        /// an IPv4 address and gateway.
        /// </summary>
        public static bool GetDefaultGatewayAndDnsServers(out string gateway, out List<DnsAndSubnet> dnsServers, out bool valid)
        {
            gateway = null;
            dnsServers = new List<DnsAndSubnet>();
            valid = false;
            INetworkAdapter adapter = GetDefaultNetworkAdapter();
            if (adapter == null)
            {
                return false;
            }

            IPAddress gatewayAddress = GetGatewayAddresses(adapter, AddressFamily.InterNetwork).FirstOrDefault();
            UnicastAdapterAddress local = adapter.UnicastAddresses.FirstOrDefault(a => a.Address.AddressFamily == AddressFamily.InterNetwork);
            gateway = gatewayAddress?.ToString();
            valid = gatewayAddress != null && local != null;
            foreach (IPAddress dns in adapter.DnsAddresses.Where(d => d.AddressFamily == AddressFamily.InterNetwork))
            {
                dnsServers.Add(new DnsAndSubnet(dns, local != null && InSameSubnet(dns, local.Address, local.IPv4Mask)));
            }
            return true;
        }

        /// <summary>The mask of a prefix length, e.g. 24 gives 255.255.255.0.</summary>
        public static IPAddress NetmaskValueToIPAddress(int prefixLength)
        {
            uint mask = prefixLength <= 0 ? 0 : uint.MaxValue << (32 - Math.Min(prefixLength, 32));
            return new IPAddress(new[] { (byte)(mask >> 24), (byte)(mask >> 16), (byte)(mask >> 8), (byte)mask });
        }

        public static void SetInterfaceMetric(string interfaceName, uint metric)
        {
            ProcessExecutionDetails details = default;
            "netsh".TryExecute(new object[] { "interface", "ipv4", "set", "interface", new SecureString(interfaceName, SecureString.ObfuscationMode.None, true, "interface="), "metric=" + metric }, ref details);
        }

        public static string[] GetDnsSuffixSearchOrder()
        {
            try
            {
                string searchList = RegistryManager.GetValue(TcpipParametersKeyName, "SearchList") as string;
                return string.IsNullOrEmpty(searchList) ? Array.Empty<string>() : searchList.Split(',', StringSplitOptions.RemoveEmptyEntries);
            }
            catch (Exception e)
            {
                Logger.Warn(e, "Cannot read the DNS suffix search order");
                return Array.Empty<string>();
            }
        }

        /// <summary>Win32_NetworkAdapterConfiguration.SetDNSSuffixSearchOrder, for all adapters.</summary>
        public static void SetDnsSuffixSearchOrder(string[] suffixes)
        {
            try
            {
                using var configuration = new ManagementClass("Win32_NetworkAdapterConfiguration");
                using ManagementBaseObject parameters = configuration.GetMethodParameters("SetDNSSuffixSearchOrder");
                parameters["DNSDomainSuffixSearchOrder"] = suffixes;
                using ManagementBaseObject result = configuration.InvokeMethod("SetDNSSuffixSearchOrder", parameters, null);
                Logger.Info($"DNS suffix search order set to [{string.Join(", ", suffixes)}]: {result?["ReturnValue"]}");
            }
            catch (Exception e)
            {
                Logger.Error(e, "Cannot set the DNS suffix search order");
            }
        }

        /// <summary>Sets the adapter's DNS servers (IPv4 and IPv6 lists apart) through SetInterfaceDnsSettings.</summary>
        public static bool SetAdapterDnsServers(Guid interfaceId, string[] servers)
        {
            var parsed = servers.Select(IPAddress.Parse).ToList();
            return SetDnsServers(interfaceId, string.Join(",", parsed.Where(a => a.AddressFamily == AddressFamily.InterNetwork)), false)
                & SetDnsServers(interfaceId, string.Join(",", parsed.Where(a => a.AddressFamily == AddressFamily.InterNetworkV6)), true);
        }

        public static bool ClearAdapterDnsServers(Guid interfaceId)
        {
            return SetDnsServers(interfaceId, string.Empty, false) & SetDnsServers(interfaceId, string.Empty, true);
        }

        private static bool SetDnsServers(Guid interfaceId, string nameServers, bool ipv6)
        {
            try
            {
                var settings = new DNS_INTERFACE_SETTINGS
                {
                    Version = DNS_INTERFACE_SETTINGS_VERSION1,
                    Flags = DNS_SETTING_NAMESERVER | (ipv6 ? DNS_SETTING_IPV6 : 0),
                    NameServer = nameServers,
                };
                int error = SetInterfaceDnsSettings(interfaceId, ref settings);
                if (error != 0)
                {
                    Logger.Warn($"SetInterfaceDnsSettings({interfaceId}, '{nameServers}') failed: {error}");
                }
                return error == 0;
            }
            catch (Exception e)
            {
                Logger.Warn(e, $"Cannot set the DNS servers of {interfaceId}");
                return false;
            }
        }

        private static bool InSameSubnet(IPAddress address, IPAddress local, IPAddress mask)
        {
            if (mask == null)
            {
                return false;
            }
            byte[] a = address.GetAddressBytes(), l = local.GetAddressBytes(), m = mask.GetAddressBytes();
            return a.Length == m.Length && l.Length == m.Length && a.Select((b, i) => (b & m[i]) == (l[i] & m[i])).All(same => same);
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct DNS_INTERFACE_SETTINGS
        {
            public uint Version;
            public ulong Flags;
            public string Domain;
            public string NameServer;
            public string SearchList;
            public uint RegistrationEnabled;
            public uint RegisterAdapterName;
            public uint EnableLLMNR;
            public uint QueryAdapterName;
            public string ProfileNameServer;
        }

        [DllImport("iphlpapi.dll")]
        private static extern int GetBestInterface(uint destinationAddress, out uint bestIfIndex);

        [DllImport("iphlpapi.dll")]
        private static extern int SetInterfaceDnsSettings(Guid interfaceId, ref DNS_INTERFACE_SETTINGS settings);
    }
}
