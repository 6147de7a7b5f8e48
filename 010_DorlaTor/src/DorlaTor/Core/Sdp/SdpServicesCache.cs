using DorlaTor.Core.Sdp.Services.Patterns;
using System;
using System.Collections.Generic;

namespace DorlaTor.Core.Sdp
{
    /// <summary>
    /// The service connections opened through the SDP channel, one per network and protocol, so a
    /// reconnect reuses the service (and its keys) and a cleanup finds the one to close.
    /// </summary>
    public static class SdpServicesCache
    {
        /// <summary>
        /// A cached service and whether it is the one being opened for its network.
        /// </summary>
        public class ServiceSlot
        {
            internal ServiceSlot(AService service)
            {
                Service = service;
            }

            public AService Service { get; }

            /// <summary>
            /// The SDP's id of the service's open connection, null while none is open.
            /// </summary>
            public string ServiceConnection => Service.ServiceId;

            public bool IsOpening { get; internal set; }
        }

        private static readonly object Sync = new object();
        private static readonly Dictionary<(string NetworkId, string ServiceName), ServiceSlot> Services =
            new Dictionary<(string NetworkId, string ServiceName), ServiceSlot>();

        public static (AService Service, ServiceSlot ConnectionState) GetOrAddSdpService(string networkId, Func<AService> createService, string serviceName)
        {
            lock (Sync)
            {
                if (!Services.TryGetValue((networkId, serviceName), out var slot))
                {
                    slot = new ServiceSlot(createService());
                    Services[(networkId, serviceName)] = slot;
                }

                return (slot.Service, slot);
            }
        }

        public static (AService Service, ServiceSlot ConnectionState) GetServiceOrDefault(string networkId, string serviceName)
        {
            lock (Sync)
            {
                return Services.TryGetValue((networkId, serviceName), out var slot) ? (slot.Service, slot) : (null, null);
            }
        }

        /// <summary>
        /// Marks the slot as the one being opened for the network; any other slot of the network
        /// stops being so.
        /// </summary>
        public static void SetOpeningService(string networkId, ServiceSlot connectionState)
        {
            lock (Sync)
            {
                foreach (var entry in Services)
                {
                    if (entry.Key.NetworkId == networkId)
                    {
                        entry.Value.IsOpening = entry.Value == connectionState;
                    }
                }
            }
        }

        public static void ClearOpeningServiceIfMatches(string networkId, AService service)
        {
            lock (Sync)
            {
                foreach (var entry in Services)
                {
                    if (entry.Key.NetworkId == networkId && entry.Value.Service == service)
                    {
                        entry.Value.IsOpening = false;
                    }
                }
            }
        }

        internal static void RemoveService(string networkId, AService service)
        {
            lock (Sync)
            {
                foreach (var key in new List<(string NetworkId, string ServiceName)>(Services.Keys))
                {
                    if (key.NetworkId == networkId && Services[key].Service == service)
                    {
                        Services.Remove(key);
                    }
                }
            }
        }
    }
}
