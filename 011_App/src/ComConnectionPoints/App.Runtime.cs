/*
 * Subscribes to connectivity events from the network list manager COM object and uses them to
 * change a network's category once the network has local connectivity. ConnectionPointAdvisor
 * finds a connection point on a COM source and keeps the cookie from Advise so that it can
 * Unadvise later. NetworkEventSink is the object handed to that advisor, and it forwards
 * connectivity callbacks to a delegate. NetworkCategoryManager creates the COM manager once, finds
 * networks by matching their network IDs against an adapter id string, and either sets the
 * category at once or waits for an event. The interop interfaces declare the COM vtables these
 * classes call, and ComHResultHelper builds HRESULT values through COMHelper.
 */
using System;
using System.Threading;

namespace ComConnectionPoints
{
    using NetworkListComInterop;

    /// <summary>
    /// Wraps one connection point for one sink at a time. Only the last cookie is kept, so Unadvise
    /// and Dispose act on the most recent successful Advise.
    /// </summary>
    public class ConnectionPointAdvisor<TSink> : IDisposable
    {
        private readonly NLog.Logger logger;
        /// <summary>
        /// Stays null when the lookup in the constructor fails. Every later method checks it, so a
        /// failed lookup turns later calls into no-ops or false results.
        /// </summary>
        private NetworkListInterfaces.IConnectionPoint connectionPoint;
        /// <summary>
        /// Zero means not advised. Advise treats a zero cookie as failure, and Unadvise skips its
        /// call when the cookie is zero.
        /// </summary>
        private uint cookie;

        /// <summary>
        /// The cast to IConnectionPointContainer is outside the try, so a source that does not
        /// support it throws an InvalidCastException to the caller. Only a COMException from
        /// FindConnectionPoint is caught and logged.
        /// </summary>
        public ConnectionPointAdvisor(object source, Guid interfaceId)
        {
            this.logger = NLog.LogManager.GetCurrentClassLogger();
            try
            {
                ((NetworkListInterfaces.IConnectionPointContainer)source).FindConnectionPoint(ref interfaceId, out this.connectionPoint);
            } catch (System.Runtime.InteropServices.COMException exception)
            {
                this.logger.Error("Failed to create connection point: " + exception.Message);
            }
        }

        /// <summary>
        /// Returns true only when a connection point exists and Advise both succeeds and yields a
        /// nonzero cookie. A COMException is logged and gives false.
        /// </summary>
        public bool Advise(TSink sink)
        {
            if (this.connectionPoint != null)
            {
                try
                {
                    this.connectionPoint.Advise(sink, out this.cookie);
                    return this.cookie != 0;
                } catch (System.Runtime.InteropServices.COMException exception)
                {
                    this.logger.Error("Failed to advise connection point: " + exception.Message);
                }
            }
            return false;
        }

        /// <summary>
        /// Clears the cookie only after a successful Unadvise, so a second call is a no-op. On a
        /// COMException the cookie is kept and the error is logged.
        /// </summary>
        public void Unadvise()
        {
            if (this.connectionPoint != null && this.cookie != 0)
            {
                try
                {
                    this.connectionPoint.Unadvise(this.cookie);
                    this.cookie = 0;
                } catch (System.Runtime.InteropServices.COMException exception)
                {
                    this.logger.Error("Failed to unadvise connection point: " + exception.Message);
                }
            }
        }

        /// <summary>
        /// Unadvises before releasing, because Unadvise needs the connection point that
        /// ReleaseComObject gives up.
        /// </summary>
        public void Dispose()
        {
            if (this.connectionPoint != null)
            {
                this.Unadvise();
                System.Runtime.InteropServices.Marshal.ReleaseComObject(this.connectionPoint);
            }
        }
    }
}

namespace NetworkEvents
{
    using NetworkListComInterop;

    /// <summary>
    /// Registered as the sink object with the connection point. Only connectivity changes reach
    /// managed code.
    /// </summary>
    public class NetworkEventSink : NetworkListInterfaces.INetworkEventSink
    {
        /// <summary>
        /// Public so that NetworkCategoryManager can add and remove forwarders with += and -=. When
        /// this delegate is null, that class reads it as having no subscriber left.
        /// </summary>
        public Action<Guid, NetworkListInterfaces.NetworkConnectivity> ConnectivityChangedHandler;

        public void NetworkConnectionConnectivityChanged(Guid networkConnectionId, NetworkListInterfaces.NetworkConnectivity connectivity)
        {
            // The null-conditional call means a callback that arrives with no handler attached is
            // dropped.
            this.ConnectivityChangedHandler?.Invoke(networkConnectionId, connectivity);
        }

        /// <summary>
        /// Property changes are accepted and ignored.
        /// </summary>
        public void NetworkConnectionPropertyChanged(Guid networkConnectionId, NetworkListInterfaces.NetworkConnectionProperty property)
        {
        }
    }
}

namespace NetworkCategorySetter
{
    using ComConnectionPoints;
    using System;
    using System.Runtime.InteropServices;
    using System.Threading;
    using System.Threading.Tasks;
    using NetworkListComInterop;
    using NetworkEvents;
    using HResultHelpers;
    using NLog;
    using DorlaTor.Core;
    using DorlaTor.Core.Extensions;

    /// <summary>
    /// Owns one network list manager COM object and one connection point advisor for its whole
    /// life, and Dispose releases both.
    /// </summary>
    public class NetworkCategoryManager : IDisposable
    {
        private readonly NLog.Logger logger;
        private static readonly Guid NetworkListManagerClsid;
        private static readonly Guid NetworkEventsIid;
        /// <summary>
        /// Also serves as the lock object that guards ConnectivityChangedHandler and the Advise and
        /// Unadvise calls.
        /// </summary>
        private NetworkEventSink eventSink;
        private ConnectionPointAdvisor<NetworkEventSink> connectionPointAdvisor;
        private NetworkListInterfaces.INetworkListManager networkListManager;
        /// <summary>
        /// Set only when the COM object and the advisor were both created. Each public method
        /// checks it and returns false, or an already completed false task, when it is not set.
        /// </summary>
        private bool isInitialized;

        public NetworkCategoryManager()
        {
            this.logger = NLog.LogManager.GetCurrentClassLogger();
            eventSink = new NetworkEventSink();
            try
            {
                // The type is resolved from NetworkListManagerClsid and created through COM
                // interop. If this fails, isInitialized stays false.
                networkListManager = (NetworkListInterfaces.INetworkListManager)Activator.CreateInstance(Type.GetTypeFromCLSID(NetworkListManagerClsid));
                // ConnectionPointAdvisor logs and swallows its own COM lookup failure, so
                // isInitialized can be true even though Advise later returns false.
                connectionPointAdvisor = new ConnectionPointAdvisor<NetworkEventSink>(networkListManager, NetworkEventsIid);
                isInitialized = true;
            } catch (Exception exception)
            {
                this.logger.Error("Failed to create INetworkListManager instance: " + exception.Message);
            }
        }

        /// <summary>
        /// Returns the connection of the first enumerated element whose network ID equals the
        /// parsed adapterId. It returns null when none match, when not initialized, or on any
        /// exception. An adapterId that is not a valid GUID makes Guid.Parse throw inside the loop,
        /// and that exception is caught and logged as a warning.
        /// </summary>
        private NetworkListInterfaces.INetworkConnection GetNetworkByAdapterId(string adapterId)
        {
            if (!isInitialized)
            {
                this.logger.Error("Not initialized - Failed to create COM instance");
                return null;
            }
            try
            {
                networkListManager.GetNetworkConnections(out System.Collections.IEnumerable connections);
                foreach (NetworkListInterfaces.INetwork networkElement in connections)
                {
                    networkElement.GetNetworkId(out Guid guid);
                    // The adapter id is parsed again on every pass of the loop. For an empty
                    // enumeration it is never parsed, and null is returned with nothing logged.
                    if (Guid.Parse(adapterId).Equals(guid))
                    {
                        networkElement.GetNetwork(out NetworkListInterfaces.INetworkConnection network);
                        return network;
                    }
                }

            } catch (Exception exception)
            {
                this.logger.Warn("Failed to get network by adapterId " + adapterId + " with error: " + exception.Message);
            }
            return null;
        }

        /// <summary>
        /// Returns true when the category already matches or SetCategory returns a success HRESULT,
        /// and false otherwise. For example, a current category A with B requested leads to a
        /// SetCategory call. A current category of DomainAuthenticated gives false without any
        /// write. Any exception gives false and an error log.
        /// </summary>
        public bool SetNetworkCategory(NetworkListInterfaces.NetworkCategory category, string adapterId)
        {
            if (!isInitialized)
            {
                this.logger.Error("Not initialized - Failed to create COM instance");
                return false;
            }
            try
            {
                var network = GetNetworkByAdapterId(adapterId);
                if (network == null)
                {
                    this.logger.Warn("Failed to get network by adapterId " + adapterId);
                    return false;
                }

                network.GetCategory(out NetworkListInterfaces.NetworkCategory currentCategory);
                // The name is read only for the log messages below.
                network.GetNetworkName(out string networkName);
                if (currentCategory == category)
                {
                    this.logger.Info($"Network {networkName} already has category {category}");
                    return true;
                }
                // Domain-authenticated networks are refused before SetCategory is ever called.
                if (currentCategory == NetworkListInterfaces.NetworkCategory.NLM_NETWORK_CATEGORY_DOMAIN_AUTHENTICATED)
                {
                    this.logger.Warn($"Network \"{networkName}\" category is DomainAuthenticated, unable to modify to {category}");
                    return false;
                }

                // SetCategory is PreserveSig, so its HRESULT comes back as an int and is judged by
                // COMHelper.SUCCEEDED rather than by an exception.
                return COMHelper.SUCCEEDED(network.SetCategory(category));
            } catch (Exception exception)
            {
                this.logger.Error("Failed to set network category for adapterId " + adapterId + " with error: " + exception.Message);
                return false;
            }

        }

        /// <summary>
        /// Initialization is checked inside GetNetworkByAdapterId, which returns null when the
        /// manager is not initialized.
        /// </summary>
        public bool IsNetworkIdentified(string adapterId)
        {
            var nelem = GetNetworkByAdapterId(adapterId);
            if (nelem == null)
            {
                this.logger.Warn("Failed to get network by adapterId " + adapterId);
                return false;
            }

            nelem.GetNetworkName(out string networkName);
            // The name is lower-cased before the substring test, so "Identifying..." counts as not
            // yet identified even when the network reports internet access.
            return nelem.IsConnectedToInternet() && !networkName.ToLower().Contains("identifying");
        }
        
        /// <summary>
        /// Either the IPv4 or the IPv6 local-network flag is enough. Internet flags alone do not
        /// count.
        /// </summary>
        private bool HasLocalNetworkConnectivity(NetworkListInterfaces.NetworkConnectivity connectivity)
        {
            return connectivity.HasFlag(NetworkListInterfaces.NetworkConnectivity.NLM_CONNECTIVITY_IPV4_LOCALNETWORK)
                      || connectivity.HasFlag(NetworkListInterfaces.NetworkConnectivity.NLM_CONNECTIVITY_IPV6_LOCALNETWORK);
        }

        /// <summary>
        /// Waits for a connectivity event for this adapter and then sets its category, completing
        /// with the result of SetNetworkCategory. The task never faults or ends as cancelled:
        /// cancellation, a failed subscription or missing initialization all complete it with
        /// false. There is no timeout, so without a matching event or a cancelled token it stays
        /// pending.
        /// </summary>
        public Task<bool> SetCategoryOnIdentificationEventAsync(INetworkAdapter networkInterface, NetworkListInterfaces.NetworkCategory category, CancellationToken cancellationToken)
        {
            var tcs = new TaskCompletionSource<bool>();
            if (!isInitialized)
            {
                this.logger.Error("Not initialized - Failed to create COM instance");
                tcs.SetResult(false);
                return tcs.Task;
            }

            // One subscription is shared by all pending calls. It is advised only when no call is
            // waiting, and released once the last pending call completes.
            Action<Guid, NetworkListInterfaces.NetworkConnectivity> handler = null;
            // Each call adds its own forwarder instance, so the -= in the continuation removes
            // exactly this call's entry even when several calls are pending.
            Action<Guid, NetworkListInterfaces.NetworkConnectivity> forward = (id, connectivity) => handler?.Invoke(id, connectivity);
            lock (eventSink)
            {
                // Advise is tried only when the delegate is null, which means no other call holds
                // the subscription. When Advise fails, no forwarder has been added, so there is
                // nothing to undo.
                if (eventSink.ConnectivityChangedHandler == null && !connectionPointAdvisor.Advise(eventSink))
                {
                    this.logger.Error("Failed to subscribe for network events");
                    tcs.SetResult(false);
                    return tcs.Task;
                }
                eventSink.ConnectivityChangedHandler += forward;
            }

            // If the token is already cancelled, Register runs the callback at once, and the task
            // completes with false before the handler is even assigned.
            var cancellationRegistration = cancellationToken.Register(() =>
            {
                this.logger.Info(networkInterface.Name + " SetCategoryOnIdentificationEventAsync operation has been cancelled");
                tcs.TrySetResult(false);
            });

            // Runs after every completion path. It disposes the registration and removes the
            // forwarder under the same lock used to add it, so a new call's Advise and the last
            // Unadvise cannot interleave.
            tcs.Task.ContinueWith(task =>
            {
                cancellationRegistration.Dispose();
                lock (eventSink)
                {
                    eventSink.ConnectivityChangedHandler -= forward;
                    // A null delegate after the removal means this was the last pending call, so
                    // the shared subscription is released.
                    if (eventSink.ConnectivityChangedHandler == null)
                    {
                        connectionPointAdvisor.Unadvise();
                    }
                }
            });

            // The handler is assigned after Advise succeeds. A callback arriving in between is
            // dropped by the null check in the forwarder. The forwarder is removed once the task
            // completes.
            handler = (currNetworkConnectionId, newConnectivity) =>
            {
                try
                {
                    // The callback carries a connection ID, so it is resolved to its network in
                    // order to compare against the adapter's ID.
                    networkListManager.GetNetworkConnection(currNetworkConnectionId, out NetworkListInterfaces.INetwork networkElement);
                    // Events for connections that no longer resolve are ignored, and the task
                    // keeps waiting.
                    if (networkElement == null)
                    {
                        return;
                    }

                    networkElement.GetNetworkId(out Guid networkId);
                    // Events for other networks, or events without local connectivity, fall
                    // through and leave the task pending.
                    if (Guid.Parse(networkInterface.Id).Equals(networkId) && HasLocalNetworkConnectivity(newConnectivity))
                    {
                        // Stops a second matching event, or one racing with cancellation, from
                        // calling SetNetworkCategory again once the outcome is settled.
                        if (tcs.Task.IsCompleted || cancellationToken.IsCancellationRequested)
                        {
                            return;
                        }
                        this.logger.Info($"{networkInterface.Name} has been identified");
                        var result = SetNetworkCategory(category, networkInterface.Id);
                        // TrySetResult is used rather than SetResult because cancellation can
                        // complete the task between the check above and this line.
                        tcs.TrySetResult(result);
                        return;
                    }
                } catch (COMException comException)
                {
                    // Exceptions are only logged and the task stays pending, so a later event can
                    // still complete it.
                    this.logger.Warn($"Identification event COM exception: {comException.Message}, ErrorCode: {comException.ErrorCode}");
                } catch (Exception exception)
                {
                    this.logger.Error("Identification event exception: " + exception.Message);
                }
            };

            return tcs.Task;
        }

        /// <summary>
        /// Does nothing when initialization failed. Otherwise it disposes the advisor first, so the
        /// sink is unadvised before the manager object is released.
        /// </summary>
        public void Dispose()
        {
            if (isInitialized)
            {
                connectionPointAdvisor.Dispose();
                Marshal.ReleaseComObject(networkListManager);
            }
        }

        /// <summary>
        /// Sets the class ID used for activation in the constructor and the connection point's
        /// interface ID, which is the same GUID declared on INetworkEventSink.
        /// </summary>
        static NetworkCategoryManager()
        {
            NetworkListManagerClsid = new Guid("DCB00C01-570F-4A9B-8D69-199FDBA5723B");
            NetworkEventsIid = new Guid("DCB00007-570F-4A9B-8D69-199FDBA5723B");
        }
    }
}

namespace NetworkListComInterop
{
    using NetworkCategorySetter;
    using System;
    using System.Runtime.InteropServices;
    using NetworkEvents;
    using System.Runtime.CompilerServices;
    using HResultHelpers;

    public partial class NetworkListInterfaces
    {
        /// <summary>
        /// Declared with ComImport and an IUnknown-based layout, so its methods map to vtable slots
        /// in the order they are declared. Reordering them would call the wrong native method.
        /// </summary>
        [ComImport, Guid("DCB00004-570F-4A9B-8D69-199FDBA5723B"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        public interface INetworkEvents
        {
            void NetworkAdded(Guid networkId);
            void NetworkDeleted(Guid networkId);
            void ConnectivityChanged(Guid networkId, NetworkConnectivity connectivity);
            void PropertyChanged(Guid networkId, NetworkConnectionProperty property);
        }

        [ComImport, Guid("B196B284-BAB4-101A-B69C-00AA00341D07"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        public interface IConnectionPointContainer
        {
            void EnumConnections(out IEnumConnections enumerator);
            /// <summary>
            /// Called by ConnectionPointAdvisor's constructor with the interface ID of the wanted
            /// event interface.
            /// </summary>
            void FindConnectionPoint(ref Guid interfaceId, out IConnectionPoint connectionPoint);
        }

        [ComImport, Guid("B196B286-BAB4-101A-B69C-00AA00341D07"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        public interface IConnectionPoint
        {
            void GetConnectionInterface(out Guid interfaceId);
            void GetConnectionPointContainer(out IConnectionPointContainer container);
            /// <summary>
            /// The cookie returned here is what Unadvise needs in order to remove this sink.
            /// </summary>
            void Advise([MarshalAs(UnmanagedType.IUnknown)] object sink, [MarshalAs(UnmanagedType.I4)] out uint cookie);
            void Unadvise([MarshalAs(UnmanagedType.I4)] uint cookie);
            void EnumConnectionPoints(out IEnumConnectionPoints enumerator);
        }

        [ComImport, Guid("B196B285-BAB4-101A-B69C-00AA00341D07"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        public interface IEnumConnections
        {
            void Next(uint count, IntPtr connections, out uint fetched);
            void Skip(uint count);
            void Reset();
            void Clone(out IEnumConnections enumerator);
        }

        [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown), Guid("B196B287-BAB4-101A-B69C-00AA00341D07")]
        public interface IEnumConnectionPoints
        {
            void Next(uint count, out IntPtr connectionPoints, out uint fetched);
            void Skip(uint count);
            void Reset();
            void Clone(out IEnumConnectionPoints enumerator);
        }

        /// <summary>
        /// The sink interface that NetworkEventSink implements. Its GUID is the one
        /// NetworkCategoryManager passes to FindConnectionPoint.
        /// </summary>
        [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown), Guid("DCB00007-570F-4A9B-8D69-199FDBA5723B")]
        public interface INetworkEventSink
        {
            void NetworkConnectionConnectivityChanged(Guid networkConnectionId, NetworkConnectivity connectivity);
            void NetworkConnectionPropertyChanged(Guid networkConnectionId, NetworkConnectionProperty property);
        }

        /// <summary>
        /// Methods marked PreserveSig return the raw HRESULT as an int and do not throw. The other
        /// methods throw a COMException on a failure HRESULT and return the native out value.
        /// </summary>
        [ComImport, Guid("DCB00000-570F-4A9B-8D69-199FDBA5723B")]
        public interface INetworkListManager
        {
            [PreserveSig]
            int GetNetworks(NetworkEnumFlags flags, [MarshalAs(UnmanagedType.Interface)] out System.Collections.IEnumerable networks);
            [PreserveSig]
            int GetNetwork(Guid networkId, [MarshalAs(UnmanagedType.Interface)] out INetworkConnection network);
            [PreserveSig]
            int GetNetworkConnections([MarshalAs(UnmanagedType.Interface)] out System.Collections.IEnumerable connections);
            [PreserveSig]
            int GetNetworkConnection(Guid networkConnectionId, [MarshalAs(UnmanagedType.Interface)] out INetwork connection);
            bool IsConnectedToInternet();
            bool IsConnected();
            int GetConnectivity(out NetworkConnectivity connectivity);
        }

        /// <summary>
        /// The interface returned for a single network by GetNetworkByAdapterId.
        /// NetworkCategoryManager uses its category, name and internet-status members.
        /// </summary>
        [ComImport, Guid("DCB00002-570F-4A9B-8D69-199FDBA5723B")]
        public interface INetworkConnection
        {
            [PreserveSig]
            int GetNetworkName([MarshalAs(UnmanagedType.BStr)] out string name);
            [PreserveSig]
            int SetNetworkName([MarshalAs(UnmanagedType.BStr)] string name);
            [PreserveSig]
            int GetDescription([MarshalAs(UnmanagedType.BStr)] out string description);
            [PreserveSig]
            int SetDescription([MarshalAs(UnmanagedType.BStr)] string description);
            [PreserveSig]
            int GetAdapterId(out Guid id);
            [PreserveSig]
            int GetDomainType(out NetworkDomainType domainType);
            [PreserveSig]
            int GetNetworks([MarshalAs(UnmanagedType.Interface)] out System.Collections.IEnumerable connections);
            [PreserveSig]
            int GetConnectionCost(out uint lowCreated, out uint highCreated, out uint lowConnected, out uint highConnected);
            bool IsConnectedToInternet();
            bool IsConnected();
            [PreserveSig]
            int GetConnectivity(out NetworkConnectivity connectivity);
            [PreserveSig]
            int GetCategory(out NetworkCategory category);
            [PreserveSig]
            int SetCategory(NetworkCategory category);
        }

        /// <summary>
        /// Items of the enumeration walked by GetNetworkByAdapterId are cast to this interface. Its
        /// GetNetworkId supplies the ID that is compared with the adapter string.
        /// </summary>
        [ComImport, Guid("DCB00005-570F-4A9B-8D69-199FDBA5723B")]
        public interface INetwork
        {
            [PreserveSig]
            int GetNetwork([MarshalAs(UnmanagedType.Interface)] out INetworkConnection network);
            bool IsConnectedToInternet();
            bool IsConnected();
            [PreserveSig]
            int GetConnectivity(out NetworkConnectivity connectivity);
            [PreserveSig]
            int GetNetworkInstanceId(out Guid id);
            [PreserveSig]
            int GetNetworkId(out Guid id);
            [PreserveSig]
            int GetDomainType(out NetworkDomainType domainType);
        }
    }
}

namespace HResultHelpers
{
    using NetworkCategorySetter;
    using System;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;
    using DorlaTor.Core.Extensions;

    public static partial class ComHResultHelper
    {
        /// <summary>
        /// Assigned once in the static constructor.
        /// </summary>
        public static readonly Guid NetworkClassGuidFirst;
        public static readonly Guid NetworkClassGuidSecond;
        public static readonly Guid NetworkAdapterClassGuid;

        /// <summary>
        /// A zero code is returned directly, and any other code is passed with facility 4 to
        /// COMHelper.Make_S_HRESULT. For example, SuccessCode passes 0 and gets 0 back without
        /// COMHelper being called.
        /// </summary>
        public static int MakeSuccessHResult(int code)
        {
            int number = code;
            if (number is default(int))
                return number;

            return COMHelper.Make_S_HRESULT(4, number);
        }

        /// <summary>
        /// Unlike MakeSuccessHResult there is no zero shortcut, so every code goes to
        /// COMHelper.Make_E_HRESULT with facility 4.
        /// </summary>
        public static int MakeErrorHResult(int code)
        {
            return COMHelper.Make_E_HRESULT(4, code);
        }

        /// <summary>
        /// True when COMHelper.HRESULT_FACILITY reports facility 4, the same facility these helpers
        /// use when building values.
        /// </summary>
        public static bool IsNetworkListFacility(int hresult)
        {
            return COMHelper.HRESULT_FACILITY(hresult) == 4;
        }

        public static int SuccessCode() => MakeSuccessHResult(0);

        /// <summary>
        /// 1 is not zero, so this goes through COMHelper.Make_S_HRESULT with facility 4.
        /// </summary>
        public static int SuccessFalseCode() => MakeSuccessHResult(1);

        /// <summary>
        /// Each NetworkListError method fixes one code for MakeErrorHResult.
        /// </summary>
        public static int NetworkListError40992() => MakeErrorHResult(40992);

        public static int NetworkListError40993() => MakeErrorHResult(40993);

        public static int NetworkListError40994() => MakeErrorHResult(40994);

        public static int NetworkListError40996() => MakeErrorHResult(40996);

        public static int NetworkListError40997() => MakeErrorHResult(40997);

        public static int NetworkListError40998() => MakeErrorHResult(40998);

        public static int NetworkListError40999() => MakeErrorHResult(40999);

        public static int NetworkListError41000() => MakeErrorHResult(41000);

        public static int NetworkListError41001() => MakeErrorHResult(41001);

        public static int NetworkListError41002() => MakeErrorHResult(41002);

        public static int NetworkListError41003() => MakeErrorHResult(41003);

        /// <summary>
        /// These use codes from the error helpers but build them as success values through
        /// MakeSuccessHResult. They never take the zero shortcut.
        /// </summary>
        public static int WrappedNetworkListError40992() => MakeSuccessHResult(40992);

        public static int WrappedNetworkListError40994() => MakeSuccessHResult(40994);

        public static int WrappedNetworkListError40995() => MakeSuccessHResult(40995);

        public static int WrappedNetworkListError40996() => MakeSuccessHResult(40996);

        public static int WrappedNetworkListError40997() => MakeSuccessHResult(40997);

        /// <summary>
        /// Runs before any member is first used, so the three GUID fields are set before they can
        /// be read.
        /// </summary>
        static ComHResultHelper()
        {
            NetworkClassGuidFirst = new Guid("{5B035261-40F9-11D1-AAEC-00805FC1270E}");
            NetworkClassGuidSecond = new Guid("{C0E8AE93-306E-11D1-AACF-00805FC1270E}");
            NetworkAdapterClassGuid = new Guid("{4D36E972-E325-11CE-BFC1-08002BE10318}");
        }
    }
}
