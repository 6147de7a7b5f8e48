/*
 * Sets the network category of the network tied to an adapter id, either at once or when that
 * network is next identified with internet connectivity. The constructor creates the network list
 * manager COM object and an event connection point, and sets _bInitialize only when both succeed.
 * Every public operation checks that flag or relies on GetNetworkById to check it.
 * SetCategoryOnIdentificationAsync subscribes to connectivity changes and completes its task from
 * the event handler through SetNetworkCategory, from cancellation, or at once if setup fails.
 */
using NLog;
using NetworkList;
using System;
using System.Collections;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace NetworkCategory
{
    public class NetworkCategoryManager : IDisposable
    {
        public NetworkCategoryManager()
        {
            _logger = LogManager.GetCurrentClassLogger();
            _evSinkNetworkList = new NetworkEvents.NetworkEventSink();

            try
            {
                // A failure here is only logged: the object still exists, but every operation then
                // returns false or null.
                _networkListManager = (NetworkListInterop.INetworkListManager)Activator.CreateInstance(Type.GetTypeFromCLSID(_INetworkListAsyncCLSID));
                _evSinkNetworkListManager = new ComInterop.ConnectionPointCookie<NetworkEvents.NetworkEventSink>(_networkListManager, _INetworkAdapterACLSID);

                _bInitialize = true;

            }
            catch (Exception e)
            {
                _logger.Error($"Failed to create INetworkListManager instance: {e.Message}");
            }
        }

        /// <summary>
        /// Returns true with no change when the network already has the category, and false for a
        /// domain-authenticated network. Otherwise it returns whether the HRESULT from SetCategory
        /// counts as success. A failed lookup or any exception also gives false.
        /// </summary>
        public bool SetNetworkCategory(NetworkListInterop.NetworkCategory2 category, string adapterId)
        {
            if (!_bInitialize)
            {
                _logger.Error("Not initialized - Failed to create COM instance");
                return false;
            }

            try
            {
                var network = GetNetworkById(adapterId);
                if (network == null)
                {
                    _logger.Error($"Failed to get network by adapterId {adapterId}");
                    return false;
                }

                network.GetCategory(out NetworkListInterop.NetworkCategory2 eCurrentCategory);
                network.GetName(out string sNetworkName);

                if (eCurrentCategory == category)
                {
                    _logger.Info($"Network {sNetworkName} already has category {category}");
                    return true;
                }

                if (eCurrentCategory == NetworkListInterop.NetworkCategory2.NLM_NETWORK_CATEGORY_DOMAIN_AUTHENTICATED)
                {
                    _logger.Warn($"Network \"{sNetworkName}\" category is DomainAuthenticated, unable to modify to {category}");
                    return false;
                }

                return DorlaTor.Core.Extensions.COMHelper.SUCCEEDED(network.SetCategory(category));
            }
            catch (Exception e)
            {
                _logger.Error($"Failed to set network category for adapterId {adapterId} with error: {e.Message}");
                return false;
            }
        }

        public bool IsNetworkConnected(string adapterId)
        {
            var network = GetNetworkById(adapterId);
            if (network == null)
            {
                _logger.Error($"Failed to get network by adapterId {adapterId}");
                return false;
            }

            network.GetName(out string sNetworkName);

            // Counts as connected only if the network reports a connection and its lower-cased
            // name does not contain "identifying". For example, a connected network named
            // "Identifying..." gives false.
            return network.IsConnected && !sNetworkName.ToLower().Contains("identifying");
        }

        private bool IdentificationEvent(NetworkListInterop.NetworkConnectivity Connectivity)
        {
            // True when either the IPv4 or the IPv6 internet flag is set; connectivity without
            // internet does not count.
            return Connectivity.HasFlag(NetworkListInterop.NetworkConnectivity.NLM_CONNECTIVITY_IPV4_INTERNET) ||
                   Connectivity.HasFlag(NetworkListInterop.NetworkConnectivity.NLM_CONNECTIVITY_IPV6_INTERNET);
        }

        /// <summary>
        /// The task gives false at once when the object is not initialised or the subscription
        /// fails, and false on cancellation. Otherwise it gives the SetNetworkCategory result from
        /// the first matching event. With no cancellation and no such event, it never completes.
        /// </summary>
        public Task<bool> SetCategoryOnIdentificationAsync(NetworkInterface networkInterface, NetworkListInterop.NetworkCategory2 category, CancellationToken token)
        {
            TaskCompletionSource<bool> tcs = new TaskCompletionSource<bool>();

            if (!_bInitialize)
            {
                _logger.Error("Not initialized - Failed to create COM instance");
                tcs.SetResult(false);

                return tcs.Task;
            }

            if (!_evSinkNetworkListManager.SubscribeConnectivityPropertyChanges(_evSinkNetworkList))
            {
                _logger.Error("Failed to subscribe for network events");
                tcs.SetResult(false);

                return tcs.Task;
            }

            CancellationTokenRegistration cancellationTokenRegistration = token.Register(() =>
            {
                _logger.Info($"{networkInterface.Name} SetCategoryOnIdentificationEventAsync operation has been cancelled");
                // TrySetResult lets cancellation and the event race: whichever comes first sets
                // the result, and the other is ignored.
                tcs.TrySetResult(false);
            });

            //Asynchronously dispose of the ct registration after Task execution.
            tcs.Task.ContinueWith((task) => 
            {
                cancellationTokenRegistration.Dispose();
            });

            _evSinkNetworkList.ConnectivityChanged = (NetworkId, Connectivity) =>
            {
                try
                {
                    _networkListManager.GetNetworkConnection(NetworkId, out NetworkListInterop.IEnumNetworks network);
                    if (network == null)
                    {
                        return;
                    }

                    network.GetNetworkId(out Guid networkId);

                    // Guid.Parse throws on a malformed interface id; the catch below logs it and
                    // the event is ignored.
                    if (Guid.Parse(networkInterface.Id).Equals(networkId) && IdentificationEvent(Connectivity))
                    {
                        _logger.Info($"{networkInterface.Name} has been identified");

                        bool bResult = SetNetworkCategory(category, networkInterface.Id);

                        tcs.TrySetResult(bResult);
                    }
                }
                catch (COMException e)
                {
                    _logger.Warn($"Identification event COM exception: {e.Message}, ErrorCode: {e.ErrorCode}");
                }
                catch (Exception e)
                {
                    _logger.Error($"Identification event exception: {e.Message}");
                }
            };

            return tcs.Task;
        }

        /// <summary>
        /// Walks the current connections and returns the INetwork of the first one whose id equals
        /// the parsed adapterId. No match, a malformed id or a COM error gives null, and errors are
        /// logged.
        /// </summary>
        private NetworkListInterop.INetwork GetNetworkById(string adapterId)
        {
            if (!_bInitialize)
            {
                _logger.Error("Not initialized - Failed to create COM instance");
                return null;
            }

            try
            {
                _networkListManager.GetNetworkConnections(out IEnumerable networks);

                foreach (NetworkListInterop.IEnumNetworks network in networks)
                {
                    network.GetNetworkId(out Guid networkId);

                    if (Guid.Parse(adapterId).Equals(networkId))
                    {
                        network.GetNetwork(out NetworkListInterop.INetwork matchedNetwork);
                        return matchedNetwork;
                    }
                }
            }
            catch (Exception e)
            {
                _logger.Error($"Failed to get network by adapterId {adapterId} with error: {e.Message}");
            }

            return null;
        }

        /// <summary>
        /// Releases the connection-point cookie and the manager only when construction succeeded.
        /// </summary>
        public void Dispose()
        {
            if (_bInitialize)
            {
                _evSinkNetworkListManager.Dispose();
                Marshal.ReleaseComObject(_networkListManager);
            }
        }

        private readonly Logger _logger;
        private readonly NetworkListInterop.INetworkListManager _networkListManager;
        private readonly NetworkEvents.NetworkEventSink _evSinkNetworkList;

        private readonly ComInterop.ConnectionPointCookie<NetworkEvents.NetworkEventSink> _evSinkNetworkListManager;
        /// <summary>
        /// Set only in the constructor, after both COM objects exist.
        /// </summary>
        private bool _bInitialize;
        static private readonly Guid _INetworkListAsyncCLSID = new Guid("DCB00C01-570F-4A9B-8D69-199FDBA5723B");
        static private readonly Guid _INetworkAdapterACLSID = new Guid("DCB00007-570F-4A9B-8D69-199FDBA5723B");
    }
}
