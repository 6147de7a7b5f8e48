/*
 * Watches Wi-Fi state through the native Windows WLAN API and turns connect and disconnect
 * notifications into status changes, reported events and a .NET event. The constructor opens a
 * WLAN client handle, registers a native callback, and seeds CurrentWifiStatus by scanning for a
 * visible network flagged as connected. If the handle cannot be opened, scans return empty lists
 * and no notifications arrive. Scans walk native memory: interfaces are enumerated, each
 * interface's available-network list is read entry by entry, and each native buffer is freed in a
 * finally block. Notifications flow from OnWlanNotification into UpdateWifiStatus, which caches
 * the SSID and MAC on connect so they can be reported on disconnect.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using NLog;
using System.Linq;
using System.Net.NetworkInformation;
using static MvuEjDmcou2sSCQnB1wU.WlanApi;
using DorlaTor.Core.Ipc.Model.Wifi;
using DorlaTor.Core.Ipc.Service;
using DorlaTor.Core.EventReporters;

namespace WifiScanning
{
    /// <summary>
    /// Holds a native handle and a registered callback, so an instance must be disposed to close
    /// the handle and stop notifications.
    /// </summary>
    public class WifiScannerService : IWifiScannerSvc, IDisposable
    {
        private readonly Logger logger;
        private readonly EventReportSender eventReporter;
        /// <summary>
        /// IntPtr.Zero means the handle was never opened or has been disposed; scans and Dispose
        /// test for it before any native call.
        /// </summary>
        private nint wlanHandle;
        /// <summary>
        /// Held in a field so the delegate handed to native code is not garbage-collected while the
        /// WLAN API can still call it. Each instance keeps its own delegate.
        /// </summary>
        private WlanNotificationCallback notificationCallback;
        /// <summary>
        /// Filled at construction when already connected and on each later connect, then read on
        /// disconnect; null until a connection has been seen.
        /// </summary>
        private string lastConnectedSsid;
        private string lastWifiMacAddress;

        public event EventHandler<WifiStatusEventArgs> ConnectionStatusChanged;

        /// <summary>
        /// UpdateWifiStatus compares incoming notifications against this value, so setting it from
        /// outside changes whether the next notification counts as a change.
        /// </summary>
        public WifiStatus CurrentWifiStatus { get; set; }

        /// <summary>
        /// WLAN failures never escape the constructor: a missing wlanapi.dll or any other exception
        /// is only logged. If the handle stays zero, no callback is registered and
        /// CurrentWifiStatus keeps its default value.
        /// </summary>
        public WifiScannerService(EventReportSender reporter)
        {
            logger = LogManager.GetCurrentClassLogger();
            wlanHandle = IntPtr.Zero;
            eventReporter = reporter;
            try
            {
                wlanHandle = OpenWlanHandle();
                if (wlanHandle != IntPtr.Zero)
                {
                    RegisterNotifications();
                    CurrentWifiStatus = GetInitialWifiStatus();
                    if (CurrentWifiStatus == WifiStatus.Connected)
                    {
                        lastConnectedSsid = GetConnectedSsid();
                        lastWifiMacAddress = GetWifiMacAddress();
                    }
                }
            }
            catch (DllNotFoundException ex)
            {
                logger.Error(ex, "Could not find wlanapi.dll");
            }
            catch (Exception ex2)
            {
                logger.Error(ex2, "Unexpected error");
            }
        }

        /// <summary>
        /// Requests client version 2. A nonzero error code is logged and turned into IntPtr.Zero
        /// rather than an exception, which is why callers test the handle for zero.
        /// </summary>
        private nint OpenWlanHandle()
        {
            uint negotiatedVersion;
            nint handle;
            uint num = WlanOpenHandle(2u, IntPtr.Zero, out negotiatedVersion, out handle);
            if (num != 0)
            {
                logger.Debug($"Failed to open WLAN handle: {num}");
                return IntPtr.Zero;
            }
            return handle;
        }

        /// <summary>
        /// Connected if any access point on any interface is flagged connected. An empty scan and a
        /// thrown exception both give Disconnected.
        /// </summary>
        protected WifiStatus GetInitialWifiStatus()
        {
            try
            {
                foreach (WifiAccessPoint accessPoint in GetAccessPoints())
                {
                    if (accessPoint.IsConnected)
                    {
                        return WifiStatus.Connected;
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Debug("Error checking initial WiFi status: " + ex.Message);
            }
            return WifiStatus.Disconnected;
        }

        public List<WifiAccessPoint> GetAccessPoints()
        {
            return GetAccessPointsCore();
        }

        /// <summary>
        /// Runs the same blocking scan on a thread-pool thread.
        /// </summary>
        public async Task<List<WifiAccessPoint>> GetAccessPointsAsync()
        {
            return await Task.Run(() => GetAccessPointsCore());
        }

        /// <summary>
        /// Returns an empty list, never null, when the handle is unopened or enumeration fails. The
        /// interface list allocated by the native call is freed here even if parsing throws.
        /// </summary>
        protected virtual List<WifiAccessPoint> GetAccessPointsCore()
        {
            List<WifiAccessPoint> list = new List<WifiAccessPoint>();
            if (wlanHandle == IntPtr.Zero)
            {
                logger.Debug("WLAN handle is not initialized.");
                return list;
            }
            uint num = EnumerateInterfaces(wlanHandle, out var interfaceList);
            if (num != 0)
            {
                logger.Debug("WlanEnumInterfaces failed");
                return list;
            }
            try
            {
                return GetAccessPointsFromInterfaces(wlanHandle, interfaceList);
            }
            finally
            {
                WlanFreeMemory(interfaceList);
            }
        }

        protected uint EnumerateInterfaces(nint handle, out nint interfaceList)
        {
            return WlanEnumInterfaces(handle, IntPtr.Zero, out interfaceList);
        }

        /// <summary>
        /// The native buffer is a header followed by dwNumberOfItems WlanInterfaceInfo records laid
        /// back to back. The pointer starts just past the header and advances one record size per
        /// item, so with two interfaces the records sit at offsets header size and header size plus
        /// record size. Results from all interfaces are concatenated, so one network can appear
        /// once per adapter.
        /// </summary>
        private List<WifiAccessPoint> GetAccessPointsFromInterfaces(nint handle, nint interfaceList)
        {
            WlanInterfaceInfoList wlanInterfaceInfoList = Marshal.PtrToStructure<WlanInterfaceInfoList>(interfaceList);
            nint intPtr = interfaceList + Marshal.SizeOf<WlanInterfaceInfoList>(wlanInterfaceInfoList);
            int num = Marshal.SizeOf(typeof(WlanInterfaceInfo));
            List<WifiAccessPoint> list = new List<WifiAccessPoint>();
            for (int i = 0; i < (long)wlanInterfaceInfoList.dwNumberOfItems; i++)
            {
                WlanInterfaceInfo wlanInterfaceInfo = Marshal.PtrToStructure<WlanInterfaceInfo>(intPtr);
                intPtr += num;
                list.AddRange(GetAccessPointsForInterface(handle, wlanInterfaceInfo.InterfaceGuid));
            }
            return list;
        }

        /// <summary>
        /// A failed call logs and yields an empty list without freeing anything. After a successful
        /// call the buffer is parsed as a header followed by consecutive WlanAvailableNetwork
        /// entries, and it is freed in finally even if parsing throws.
        /// </summary>
        protected List<WifiAccessPoint> GetAccessPointsForInterface(nint handle, Guid interfaceGuid)
        {
            nint ppAvailableNetworkList = IntPtr.Zero;
            List<WifiAccessPoint> list = new List<WifiAccessPoint>();
            uint num = WlanGetAvailableNetworkList(handle, interfaceGuid, 0u, IntPtr.Zero, out ppAvailableNetworkList);
            if (num != 0)
            {
                logger.Debug($"WlanGetAvailableNetworkList failed with error code {num}");
                return list;
            }
            try
            {
                WlanInterfaceInfoList networkListHeader = Marshal.PtrToStructure<WlanInterfaceInfoList>(ppAvailableNetworkList);
                nint intPtr = ppAvailableNetworkList + Marshal.SizeOf(typeof(WlanInterfaceInfoList));
                for (int i = 0; i < (long)networkListHeader.dwNumberOfItems; i++)
                {
                    WlanAvailableNetwork wlanAvailableNetwork = Marshal.PtrToStructure<WlanAvailableNetwork>(intPtr);
                    string ssid = DecodeSsid(wlanAvailableNetwork.dot11Ssid);
                    // IsConnected requires the whole Connected flag, while HasProfile is true if
                    // any HasProfile bit is set.
                    WifiAccessPoint item = new WifiAccessPoint
                    {
                        SSID = ssid,
                        IsConnected = ((wlanAvailableNetwork.dwFlags & WlanAvailableNetworkFlags.Connected) == WlanAvailableNetworkFlags.Connected),
                        IsSecure = wlanAvailableNetwork.bSecurityEnabled,
                        HasProfile = ((wlanAvailableNetwork.dwFlags & WlanAvailableNetworkFlags.HasProfile) != 0),
                        AuthAlgorithm = wlanAvailableNetwork.dot11DefaultAuthAlgorithm
                    };
                    list.Add(item);
                    intPtr += Marshal.SizeOf(typeof(WlanAvailableNetwork));
                }
            }
            finally
            {
                WlanFreeMemory(ppAvailableNetworkList);
            }
            return list;
        }

        /// <summary>
        /// The declared length is clamped to the array size, so an oversized uSSIDLength cannot
        /// read past the buffer; a length of 40 with a 32-byte array decodes 32 bytes. ASCII
        /// decoding turns each byte above 127 into '?'.
        /// </summary>
        protected string DecodeSsid(Dot11Ssid ssid)
        {
            if (ssid.uSSIDLength == 0)
            {
                return string.Empty;
            }
            int count = Math.Min((int)ssid.uSSIDLength, ssid.ucSSID.Length);
            return Encoding.ASCII.GetString(ssid.ucSSID, 0, count);
        }

        /// <summary>
        /// The delegate is stored in the field before it is passed to native code. A failed
        /// registration is only logged, which leaves the status fixed at its initial scan result.
        /// </summary>
        private void RegisterNotifications()
        {
            notificationCallback = OnWlanNotification;
            uint num = WlanRegisterNotification(wlanHandle, WlanNotificationSource.All, false, notificationCallback, IntPtr.Zero, IntPtr.Zero, out WlanNotificationSource previousSource);
            if (num != 0)
            {
                logger.Debug($"Failed to register WLAN notification: {num}");
            }
        }

        /// <summary>
        /// Only ACM ConnectionComplete and Disconnected and MSM Connected and Disconnected change
        /// status, and every other source or code is ignored. The two sources can report the same
        /// transition, and UpdateWifiStatus drops the repeat because the status is unchanged.
        /// Handlers of ConnectionStatusChanged therefore run inside this native callback.
        /// </summary>
        protected void OnWlanNotification(ref WlanNotificationData notificationData, nint context)
        {
            if (notificationData.NotificationSource == WlanNotificationSource.Acm)
            {
                switch ((WlanAcmNotification)(int)notificationData.NotificationCode)
                {
                    case WlanAcmNotification.ConnectionComplete:
                        logger.Debug("WiFi Connected");
                        UpdateWifiStatus(WifiStatus.Connected);
                        break;
                    case WlanAcmNotification.Disconnected:
                        logger.Debug("WiFi Disconnected");
                        UpdateWifiStatus(WifiStatus.Disconnected);
                        break;
                }
            }
            else if (notificationData.NotificationSource == WlanNotificationSource.Msm)
            {
                switch ((WlanMsmNotification)(int)notificationData.NotificationCode)
                {
                    case WlanMsmNotification.Connected:
                        logger.Debug("WiFi MSM Connected");
                        UpdateWifiStatus(WifiStatus.Connected);
                        break;
                    case WlanMsmNotification.Disconnected:
                        logger.Debug("WiFi MSM Disconnected");
                        UpdateWifiStatus(WifiStatus.Disconnected);
                        break;
                }
            }
        }

        /// <summary>
        /// Takes the first wireless interface that is up, in enumeration order, and formats its
        /// address as hyphen-separated hex pairs, for example "0A-1B-2C-3D-4E-5F". Returns null
        /// when no such interface exists or an exception occurs, and an empty string when the
        /// address text is empty.
        /// </summary>
        public string GetWifiMacAddress()
        {
            try
            {
                NetworkInterface networkInterface = NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault((NetworkInterface ni) => ni.NetworkInterfaceType == NetworkInterfaceType.Wireless80211 && ni.OperationalStatus == OperationalStatus.Up);
                if (networkInterface == null)
                {
                    logger.Debug("No active WiFi interface found");
                    return null;
                }
                string text = networkInterface.GetPhysicalAddress()?.ToString();
                if (!string.IsNullOrEmpty(text))
                {
                    text = BitConverter.ToString(networkInterface.GetPhysicalAddress().GetAddressBytes());
                    logger.Debug("WiFi interface MAC address: " + text);
                }
                return text;
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Error getting WiFi MAC address");
                return null;
            }
        }

        /// <summary>
        /// Runs a full scan and returns the SSID of the first access point flagged connected. It
        /// returns null when there is none or when an error occurs.
        /// </summary>
        public string GetConnectedSsid()
        {
            try
            {
                WifiAccessPoint wifiAccessPoint = GetAccessPoints()?.FirstOrDefault((WifiAccessPoint ap) => ap.IsConnected);
                if (wifiAccessPoint != null)
                {
                    logger.Debug("Connected WiFi SSID: " + wifiAccessPoint.SSID);
                    return wifiAccessPoint.SSID;
                }
                logger.Debug("No connected WiFi network found");
                return null;
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Error getting connected WiFi SSID");
                return null;
            }
        }

        /// <summary>
        /// Returns early when the status is unchanged. Otherwise it stores the new status first,
        /// then sends a reporting event, and finally raises ConnectionStatusChanged. Reporting
        /// failures are logged and swallowed, so the event is still raised when reporting fails or
        /// no reporter was given.
        /// </summary>
        protected void UpdateWifiStatus(WifiStatus status)
        {
            if (CurrentWifiStatus == status)
            {
                logger.Debug($"Same status ({status} - do nothing");
                return;
            }
            logger.Debug($"New status ({status} - will emit event");
            CurrentWifiStatus = status;
            if (eventReporter != null)
            {
                try
                {
                    string text = null;
                    string text2 = null;
                    // On connect the current SSID and MAC are read live and cached. On disconnect
                    // the network is already gone, so the cached values from the last connect are
                    // reported instead. These may be null if no connection was seen at or since
                    // start-up.
                    if (status == WifiStatus.Connected)
                    {
                        // On connect this runs a full network scan from within the notification
                        // path.
                        text = GetConnectedSsid();
                        lastConnectedSsid = text;
                        text2 = GetWifiMacAddress();
                        lastWifiMacAddress = text2;
                    }
                    else
                    {
                        text = lastConnectedSsid;
                        text2 = lastWifiMacAddress;
                    }
                    // The timestamp is taken when the report is built, not when the native
                    // notification was raised.
                    DorlaTor.Core.EventReporter.ReportingEvent reportingEvent = (status == WifiStatus.Connected)
                        ? ReportingEventV2.BuildWifiStatusConnectedStartSingleEvent(DateTime.UtcNow, text2, text)
                        : ReportingEventV2.BuildWifiStatusDisconnectedStartSingleEvent(DateTime.UtcNow, text2, text);
                    eventReporter.Send(reportingEvent);
                }
                catch (Exception ex)
                {
                    logger.Error(ex, $"Failed to report WiFi {status} event");
                }
            }
            ConnectionStatusChanged?.Invoke(this, new WifiStatusEventArgs(status));
        }

        /// <summary>
        /// Unregisters with source None and a null callback before closing, so native code stops
        /// calling the delegate. Zeroing the handle turns a second Dispose into a no-op and makes
        /// later scans return empty lists.
        /// </summary>
        public void Dispose()
        {
            if (wlanHandle != IntPtr.Zero)
            {
                WlanRegisterNotification(wlanHandle, WlanNotificationSource.None, false, null, IntPtr.Zero, IntPtr.Zero, out WlanNotificationSource previousSource);
                WlanCloseHandle(wlanHandle, IntPtr.Zero);
                wlanHandle = IntPtr.Zero;
            }
        }
    }
}
