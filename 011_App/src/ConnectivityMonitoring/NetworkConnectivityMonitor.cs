/*
 * Reports Windows network connectivity, both as on-demand snapshots and as a shared stream of
 * timestamped changes. The constructor builds and connects the stream at once, so it subscribes to
 * NetworkInformation.NetworkStatusChanged during construction. Each event is turned into a fresh
 * GetConnectivityState snapshot, and that snapshot combines connection-profile levels with a
 * registry airplane-mode flag. Adapter lookups pair connection profiles, wrapped as listing
 * providers, with network interfaces by matching their ids without regard to case.
 */
using Net.NetworkInfo;
using Listing.Providers;
using NLog;
using DorlaTor.Core;
using DorlaTor.Core.Extensions;
using DorlaTor.Core.Ipc.Model;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using Windows.Networking.Connectivity;
using Microsoft.Win32;

namespace ConnectivityMonitoring
{
    public class NetworkConnectivityMonitor : IConnectivityMonitor
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Holds the subscription returned by Connect, which keeps the shared pipeline attached to
        /// the system event.
        /// </summary>
        private IDisposable connection;

        private readonly IObservable<Timestamped<ConnectivityState>> connectivityChanges;

        /// <summary>
        /// The event hooks are virtual so that attaching and detaching the handler can be
        /// redirected without touching the static NetworkInformation event.
        /// </summary>
        protected virtual void SubscribeNetworkStatusChanged(NetworkStatusChangedEventHandler value)
        {
            NetworkInformation.NetworkStatusChanged += value;
        }

        protected virtual void UnsubscribeNetworkStatusChanged(NetworkStatusChangedEventHandler value)
        {
            NetworkInformation.NetworkStatusChanged -= value;
        }

        public virtual IObservable<Timestamped<ConnectivityState>> ConnectivityChanges
        {
            get
            {
                return connectivityChanges;
            }
        }

        public NetworkConnectivityMonitor()
        {
            // Publish makes one upstream subscription shared by all observers, and Connect starts
            // it now. Observers that subscribe later get only changes raised after they subscribe,
            // not the current state.
            IConnectableObservable<Timestamped<ConnectivityState>> connectivityStatesChanges = ConnectivityStatesChangesInternal().Publish();
            connectivityChanges = connectivityStatesChanges;
            connection = connectivityStatesChanges.Connect();
        }

        public virtual IEnumerable<IListingProvider> GetNetworkAdapters()
        {
            List<ConnectionProfile> connectedProfiles = new List<ConnectionProfile>();
            foreach (ConnectionProfile connectionProfile in NetworkInformation.GetConnectionProfiles())
            {
                // Keeps only profiles that have some connectivity and a bound adapter. The list is
                // built eagerly, but the wrappers are created again each time the result is
                // enumerated.
                if (!connectionProfile.GetNetworkConnectivityLevel().IsAnyOf(NetworkConnectivityLevel.None)
                    && connectionProfile.NetworkAdapter != null)
                {
                    connectedProfiles.Add(connectionProfile);
                }
            }
            return connectedProfiles.Select((ConnectionProfile profile) => new ConnectionProfileWrapper(profile));
        }

        public virtual INetworkAdapter FindAdapter(IListingProvider profile)
        {
            string adapterId = profile.GetListingSource();
            if (adapterId == null)
            {
                return null;
            }
            // Returns null when no interface id matches the listing source.
            return (from adapter in NetworkInterfaceHelper.GetAllInterfaces()
                    where adapter.Id.Equals(adapterId, StringComparison.OrdinalIgnoreCase)
                    select adapter).FirstOrDefault();
        }

        public virtual string ResolveNetworkId(string network)
        {
            foreach (ConnectionProfile connectionProfile in NetworkInformation.GetConnectionProfiles())
            {
                // This filter is stricter than the one in GetNetworkAdapters: profiles at
                // LocalAccess are skipped as well, so only profiles with some internet access can
                // match.
                if (!connectionProfile.GetNetworkConnectivityLevel().IsAnyOf(new[] { NetworkConnectivityLevel.LocalAccess, NetworkConnectivityLevel.None }) && connectionProfile.NetworkAdapter != null)
                {
                    string value = new ConnectionProfileWrapper(connectionProfile).GetListingSource();
                    try
                    {
                        // If value is null this call throws; the exception is logged and the loop
                        // moves on to the next profile.
                        if (value.Equals(network, StringComparison.OrdinalIgnoreCase))
                        {
                            // The profile's first network name is returned, or an empty string
                            // when it has none.
                            return connectionProfile.GetNetworkNames().FirstOrDefault(string.Empty);
                        }
                    }
                    catch (Exception exception)
                    {
                        logger.Error(exception, "Unexpected exception while trying to get connected network.");
                        continue;
                    }
                }
            }
            return string.Empty;
        }

        public virtual ConnectivityState GetConnectivityState()
        {
            IEnumerable<NetworkConnectivityLevel> source = from profile in NetworkInformation.GetConnectionProfiles()
                                                           select profile.GetNetworkConnectivityLevel();
            // The enum runs from None up to InternetAccess, so Max gives the best level among all
            // profiles. The result is then capped by the internet profile's level. For example,
            // with one profile at InternetAccess and another at LocalAccess, but no internet
            // profile, the result is None.
            NetworkConnectivityLevel level = (source.Any() ? source.Max() : NetworkConnectivityLevel.None);
            NetworkConnectivityLevel networkConnectivityLevel = NetworkInformation.GetInternetConnectionProfile()?.GetNetworkConnectivityLevel() ?? NetworkConnectivityLevel.None;
            if (networkConnectivityLevel < level)
            {
                level = networkConnectivityLevel;
            }
            bool isInAirplaneMode = GetIsInAirplaneMode();
            return new ConnectivityState(level, isInAirplaneMode);
        }

        private bool GetIsInAirplaneMode()
        {
            try
            {
                // GetValue returns null when the key is missing and 0 when the value is missing,
                // so both cases read as not in airplane mode. Only a value whose string form is
                // "1" counts as airplane mode.
                return (Registry.GetValue("HKEY_LOCAL_MACHINE\\SYSTEM\\CurrentControlSet\\Control\\RadioManagement\\SystemRadioState", null, 0)?.ToString() == "1");
            }
            catch (Exception exception)
            {
                logger.Error(exception, "Unexpected exception while trying to read airplane mode state.");
                // A registry read failure is treated as airplane mode off instead of being allowed
                // to break the state snapshot.
                return false;
            }
        }

        private IObservable<Timestamped<ConnectivityState>> ConnectivityStatesChangesInternal()
        {
            return Observable.FromEvent<NetworkStatusChangedEventHandler, object>(
                delegate (Action<object> action)
                {
                    NetworkStatusChangedEventHandler handler = delegate (object sender)
                    {
                        action(sender);
                    };
                    return handler;
                }, delegate (NetworkStatusChangedEventHandler handler)
                {
                    SubscribeNetworkStatusChanged(handler);
                }, delegate (NetworkStatusChangedEventHandler handler)
                {
                    UnsubscribeNetworkStatusChanged(handler);
                })
               .ObserveOn(ImmediateScheduler.Instance).Select<object, ConnectivityState>(delegate (object sender)
               {
                   return GetConnectivityState();
               })
               .Timestamp()
               .Do(delegate (Timestamped<ConnectivityState> state)
               {
               }, delegate (Exception ex)
               {
                   // Errors are logged before Retry resubscribes, which detaches and re-attaches
                   // the event handler rather than ending the stream for observers.
                   logger.Warn(ex, "Unexpected exception in ConnectivityStatesChanges observable.");
               })
               .Retry()
               .DistinctUntilChanged((Timestamped<ConnectivityState> state) => state.Value)
               .Do(delegate (Timestamped<ConnectivityState> state)
               {
                   LogConnectivityState(state.Value);
               });
        }

        protected virtual void LogConnectivityState(ConnectivityState timestampedState)
        {
            logger.Trace(timestampedState);
        }
    }
}
