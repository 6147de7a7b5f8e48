/*
 * Deletes routes that DHCP option 121 placed in the routing table and repeats the cleanup whenever
 * the interface registry settings change. ScanDhcpInterfaces reads each interface's
 * DhcpInterfaceOptions blob, ReadOption121Routes finds the option 121 record in it, and
 * ParseClasslessRoutes decodes each route and asks IpRouteChecker to remove it, sparing default
 * routes that go through one of the interface's own gateways. ScanAndWatch runs one scan, then
 * WatchForRegistryChange arms a one-shot notification whose background task re-arms itself and
 * rescans after each change.
 */
using NLog;
using Microsoft.Win32.SafeHandles;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using DorlaTor.Core;

namespace DhcpRouteMonitoring
{
    public class DhcpRouteMonitor
    {
        /// <summary>
        /// 1 (ChangeName) + 4 (ChangeLastSet) + 0x10000000 (ThreadAgnostic) = 0x10000005, so both
        /// added or deleted subkeys and changed values signal the event.
        /// </summary>
        private const uint KeyWatchFlags = 0x10000005;
        private IpRouteChecker routeChecker;

        private static readonly Logger logger;

        public enum RegistryNotifyFilter : uint
        {
            ChangeName = 1,
            ChangeAttributes = 2,
            ChangeLastSet = 4,
            ChangeSecurity = 8,
            /// <summary>
            /// Binds the notification to the key handle instead of the calling thread, so a
            /// registration made on a thread-pool thread stays active after that thread moves on.
            /// </summary>
            ThreadAgnostic = 0x10000000
        }

        [DllImport("advapi32.dll", EntryPoint = "RegNotifyChangeKeyValue", CallingConvention = CallingConvention.StdCall)]
        [return: MarshalAs(UnmanagedType.U4)]
        public static extern int RegNotifyChangeKeyValue([In] IntPtr hKey, [In, MarshalAs(UnmanagedType.Bool)] bool watchSubtree, [In, MarshalAs(UnmanagedType.U4)] RegistryNotifyFilter notifyFilter, [In, Optional] IntPtr hEvent, [In, MarshalAs(UnmanagedType.Bool)] bool asynchronous);

        [DllImport("advapi32.dll", EntryPoint = "RegOpenKeyW", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        [return: MarshalAs(UnmanagedType.U4)]
        public static extern int RegOpenKeyW([In] IntPtr hKey, [In, Optional, MarshalAs(UnmanagedType.LPWStr)] string subKey, [In, Out] ref IntPtr result);

        /// <summary>
        /// Notifications fire only once, so after the signal the task first arms a fresh watch by
        /// calling this method again, then runs the callback, and only then closes the old key.
        /// Changes made while the callback runs are therefore caught by the new watch. Failures are
        /// logged and end the chain without throwing.
        /// </summary>
        private void WatchForRegistryChange(string subkey, Action doOnRegistryKeyChange)
        {
            logger.Info("Launching WatchForRegistryChange");
            IntPtr hKey = IntPtr.Zero;
            try
            {
                // -2147483646 is 0x80000002, the predefined HKEY_LOCAL_MACHINE handle; a nonzero
                // result is a Win32 error code.
                int num = RegOpenKeyW(new IntPtr(-2147483646), subkey, ref hKey);
                if (num != 0)
                {
                    logger.Warn($"call to RegOpenKeyW returned nonzero outcome: {num}");
                    return;
                }
                SafeRegistryHandle registryWatchHandle = new SafeRegistryHandle(hKey, true);
                EventWaitHandle keyChangeEventWaitHandle = new(false, EventResetMode.AutoReset);
                // With asynchronous set to true the call returns at once and signals the event
                // later instead of blocking this thread.
                num = RegNotifyChangeKeyValue(hKey, true, (RegistryNotifyFilter)KeyWatchFlags, keyChangeEventWaitHandle.SafeWaitHandle.DangerousGetHandle(), true);
                if (num != 0)
                {
                    logger.Warn($"call to RegNotifyChangeKeyValue returned nonzero outcome: {num}");
                    return;
                }
                Task.Run(delegate
                {
                    try
                    {
                        logger.Info("Registry change occured, handling it is running in background thread.");
                        keyChangeEventWaitHandle.WaitOne();
                        WatchForRegistryChange(subkey, doOnRegistryKeyChange);
                        doOnRegistryKeyChange.Invoke();
                        registryWatchHandle.Close();
                    }
                    catch (Exception me)
                    {
                        logger.Error($"Exception while waiting for registry key change handling: {me}");
                    }
                });
            }
            catch (Exception ex)
            {
                logger.Error($"Exception in WatchForRegistryChange: {ex}");
            }
        }

        public void ScanAndWatch()
        {
            ScanDhcpInterfaces();
            WatchForRegistryChange("SYSTEM\\CurrentControlSet\\services\\Tcpip\\Parameters\\Interfaces\\", new Action(ScanDhcpInterfaces));
        }

        /// <summary>
        /// Interfaces are matched to registry keys by their Id. Only keys that hold
        /// DhcpInterfaceOptions are parsed, the value is cast to byte[], and the removal results
        /// are only logged.
        /// </summary>
        public void ScanDhcpInterfaces()
        {
            logger.Trace("Dhcp registry scan beginning");
            foreach (NetworkInterface interf in NetworkInterfaceProvider.GetAllNetworkInterfacesWithCache())
            {
                if (RegistryManager.DoesKeyExist("SYSTEM\\CurrentControlSet\\services\\Tcpip\\Parameters\\Interfaces" + "\\" + interf.Id))
                {
                    object value = RegistryManager.GetValue("SYSTEM\\CurrentControlSet\\services\\Tcpip\\Parameters\\Interfaces" + "\\" + interf.Id, "DhcpInterfaceOptions");
                    if (value != null)
                    {
                        IPInterfaceProperties prop = interf.GetIPProperties();
                        logger.Info($"Interface {interf.Id} found to have {"DhcpInterfaceOptions"} key value");
                        foreach ((bool, string) removalResult in ReadOption121Routes((byte[])value, prop))
                        {
                            logger.Info($"Success: {removalResult.Item1}, Removed Gateway IP: {removalResult.Item2}");
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Each record in a is a 20-byte header followed by its data, padded to a multiple of four
        /// bytes. The header's first byte is the option id and its ninth byte is the data length.
        /// Only id 121 is decoded, using b's IPv4 index and gateways. If several such records
        /// appear, the last one's list is returned; an empty list means none was found.
        /// </summary>
        public List<(bool, string)> ReadOption121Routes(byte[] a, IPInterfaceProperties b)
        {
            List<(bool, string)> result = new();

            using (MemoryStream mem_str = new MemoryStream(a))
            {
                using (BinaryReader br = new BinaryReader(mem_str))
                {
                    while (br.BaseStream.Position < a.Length)
                    {
                        byte id = br.ReadBytes(8)[0];
                        byte length = br.ReadBytes(4)[0];
                        br.ReadBytes(4);
                        br.ReadBytes(4);
                        if (length <= 0)
                        {
                            continue;
                        }
                        // Rounds up to the padding: length 5 reads (5 / 4 + 1) * 4 = 8 bytes,
                        // while length 8 reads exactly 8.
                        byte[] value = br.ReadBytes((length % 4 == 0) ? length : (length / 4 + 1) * 4);
                        if (id == (byte)121)
                        {
                            result = ParseClasslessRoutes(value, b.GetIPv4Properties().Index, b.GatewayAddresses);
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Each entry is a width byte, then ceil(width / 8) destination octets, then a 4-byte
        /// gateway. The returned list holds one (removed, destination) pair per attempted removal.
        /// The destination shows only the octets present, such as "10.1" for a /16.
        /// </summary>
        private List<(bool, string)> ParseClasslessRoutes(byte[] data, int ifIndex, GatewayIPAddressInformationCollection gatewayIPAddressInformationCollection)
        {
            List<(bool, string)> result = new();

            using (MemoryStream mem_str = new MemoryStream(data))
            {
                using (BinaryReader br = new BinaryReader(mem_str))
                {
                    // At least 5 bytes must remain before an entry is parsed; trailing padding
                    // shorter than that ends the loop.
                    while (br.BaseStream.Length - br.BaseStream.Position > 4)
                    {
                        int maskWidth = br.ReadByte();
                        // Width 24 reads (23 / 8) + 1 = 3 octets and width 25 reads 4; width 0
                        // reads none and means 0.0.0.0.
                        byte[] destination = (maskWidth > 0) ? br.ReadBytes((maskWidth - 1) / 8 + 1) : IPAddress.Any.GetAddressBytes();
                        byte[] gateway = br.ReadBytes(4);
                        IPAddress gatewayAddress = new(gateway);
                        bool shouldRemove = true;
                        // Only a default route through one of the interface's own gateways is
                        // kept; a default route to any other gateway is removed like the rest.
                        if (maskWidth == 0)
                        {
                            for (int i = 0; i < gatewayIPAddressInformationCollection.Count; i++)
                            {
                                logger.Info($"DHCP_REG: Comparing: {gatewayAddress} and gateway ip {gatewayIPAddressInformationCollection[i].Address}");
                                if (gatewayAddress.Equals(gatewayIPAddressInformationCollection[i].Address))
                                {
                                    shouldRemove = false;
                                    break;
                                }
                            }
                        }
                        if (shouldRemove)
                        {
                            bool removed = routeChecker.RemoveRoute(GetIpAddressFromBytes(destination), GetMaskFromWitdh(maskWidth), gatewayAddress, ifIndex);
                            logger.Info($"Discovered record of option-121 route in registry, with: " + $"destination IP:{string.Join(".", destination)}, mask width:{maskWidth}, " +
                                $"gateway IP: {string.Join(".", gateway)}. Removal outcome: {removed}");
                            result.Add((removed, string.Join(".", destination)));
                        }
                        else
                        {
                            logger.Info($"Discovered record of option-121 route in registry, with: destination IP:{string.Join(".", destination)}, mask width:{maskWidth}, gateway IP: {string.Join(".", gateway)}. Skipped removing, since it is a default route");
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// uint.MaxValue &gt;&gt; (32 - width) keeps width low one-bits, which IPAddress(long) on
        /// little-endian hosts reads low byte first, so width 24 gives 0x00FFFFFF = 255.255.255.0.
        /// Width 0 is handled apart because C# masks a 32-bit shift count to five bits, so &gt;&gt;
        /// 32 would keep all ones.
        /// </summary>
        private IPAddress GetMaskFromWitdh(int width)
        {
            if (width == 0)
            {
                return new IPAddress(0);
            }
            IPAddress mask = new IPAddress(uint.MaxValue >> (32 - width));

            return mask;
        }

        private IPAddress GetIpAddressFromBytes(byte[] address)
        {
            byte[] bytes = new byte[4] { 0x00, 0x00, 0x00, 0x00 };

            if (address != null)
            {
                for (int i = 0; i < address.Length; i++)
                {
                    bytes[i] = address[i];
                }
            }
            IPAddress ip = new IPAddress(bytes);

            return ip;
        }

        public DhcpRouteMonitor()
        {
            routeChecker = new IpRouteChecker();
        }

        static DhcpRouteMonitor()
        {
            logger = LogManager.GetCurrentClassLogger();
        }
    }
}
