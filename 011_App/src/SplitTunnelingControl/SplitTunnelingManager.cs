/*
 * Drives a native split-tunneling module over COM. The constructor queries the callback object for
 * an extended operation-host interface. Each public method serializes a payload to indented JSON,
 * calls one host operation with a fresh completion sink, then blocks until the sink reports an
 * HRESULT and returns whether it succeeded. All public methods run under one lock. They return
 * false when the interface is missing, when rules are empty, or when a COMException is raised.
 * Initialize sends the storage path, start and RefreshRules send gateways, interface indexes and
 * rules, and Uninitialize and stop send an empty string.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Runtime.InteropServices;
using ComCallbacks;
using Newtonsoft.Json;
using NLog;
using OperationHostBasicInterop;
using DorlaTor.Core;
using DorlaTor.Core.Extensions;
using ServiceOptionModels;
using SplitTunnelingConfiguration;
using SplitTunnelingStorage;


namespace SplitTunnelingControl
{
    internal class SplitTunnelingManager
    {
        private static readonly NLog.Logger? logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Resolved once for the process and sent to the module in Initialize as the
        /// split-tunneling storage file name.
        /// </summary>
        private static readonly string storagePath = DorlaTorProcess.GetAbsolutePath("st_storage.dat");

        /// <summary>
        /// Single lock taken by every public method, so at most one host call and its blocking wait
        /// run at a time.
        /// </summary>
        private readonly object syncRoot;

        private ComBridge.Handlers.IComCallback swgModule;

        /// <summary>
        /// Null when the callback object does not expose the module operations; every public method
        /// then logs and returns false instead of calling it.
        /// </summary>
        private FireflyModules.IOperationHostExtended? operationHost;

        private List<IPAddress> addresses;

        public SplitTunnelingManager(ComBridge.Handlers.IComCallback swgModule)
        {
            syncRoot = new object();
            addresses = new List<IPAddress>();
            if (swgModule == null)
            {
                throw new System.ArgumentNullException("swgModule");
            }
            this.swgModule = swgModule;
            // Queried only here, so a null result disables every operation for this instance's
            // lifetime.
            operationHost = COMHelper.QueryInterface<FireflyModules.IOperationHostExtended>(this.swgModule);
        }

        /// <summary>
        /// Initializes split tunneling interface
        /// </summary>
        /// <returns>true if the initializing was successful</returns>
        public bool Initialize()
        {
            lock (syncRoot)
            {
                if (operationHost == null)
                {
                    logger.Error("malware protection module interface is null");
                    return false;
                }
                try
                {
                    // The initialization payload carries only the storage file name inside the
                    // split-tunneling options.
                    SplitTunnelingSection x = new SplitTunnelingSection
                    {
                        SplitTunneling = new SplitTunnelingOptions { StorageFileName = storagePath }
                    };
                    ComCompletionSink completionSink = new ComCompletionSink();
                    // Passed by reference to each host call but never read afterwards; the outcome
                    // comes from the completion sink instead.
                    nint apiResult = 0;
                    operationHost!.Initialize(JsonConvert.SerializeObject(x, Formatting.Indented), completionSink, ref apiResult);
                    // Blocks the calling thread, while still holding the lock, until the module
                    // calls OnCompleted on this sink; the operation's result is only known through
                    // that callback.
                    return COMHelper.SUCCEEDED(completionSink.WaitForResultAsync().GetAwaiter().GetResult());
                }
                catch (COMException ex)
                {
                    logger.Error(ex, $"Split tunneling initialization failed. ErrorCode: {ex.ErrorCode}");
                    return false;
                }
            }
        }

        public bool Uninitialize()
        {
            lock (syncRoot)
            {
                if (operationHost == null)
                {
                    logger.Error("split tunneling module interface is null");
                    return false;
                }
                try
                {
                    ComCompletionSink completionSink = new ComCompletionSink();
                    nint apiResult = 0;
                    // Uninitialize uses the Subscribe operation with an empty payload.
                    operationHost!.Subscribe(string.Empty, completionSink, ref apiResult);
                    return COMHelper.SUCCEEDED(completionSink.WaitForResultAsync().GetAwaiter().GetResult());
                }
                catch (COMException ex)
                {
                    logger.Error(ex, $"Split tunneling uninitialization failed. ErrorCode: {ex.ErrorCode}");
                    return false;
                }
            }
        }

        public bool start(string stRules, string physicalGateway, string vpnGateway, string physicalAdapterIndex, string vpnAdapterIndex)
        {
            lock (syncRoot)
            {
                if (operationHost == null)
                {
                    logger.Error("malware protection module interface is null");
                    return false;
                }
                // Empty rules are rejected before any JSON is built or the host is called.
                if (stRules.IsNullOrEmpty())
                {
                    logger.Error("Split tunneling rules are null or empty");
                    return false;
                }
                // Logs the gateways and the full raw rules string at Info level.
                logger.Info($"ST: phGateway={physicalGateway}, vpnGateway={vpnGateway}, rules={stRules}");
                try
                {
                    // The rules string is parsed into a JSON object graph rather than kept as
                    // text, so serialization nests it: rules of [{"a":1}] appear as an array in
                    // the payload, not as a quoted string. Malformed rules make Newtonsoft throw,
                    // which is not a COMException and so leaves this method.
                    TunnelingSettings startParams = new TunnelingSettings
                    {
                        SplitTunneling = new SmartTunnelConfig
                        {
                            PhysicalGatewayAddress = physicalGateway,
                            VpnGatewayAddress = vpnGateway,
                            PhysicalInterfaceIndex = physicalAdapterIndex,
                            VpnInterfaceIndex = vpnAdapterIndex,
                            Rules = JsonConvert.DeserializeAnonymousType(stRules, (object)null)
                        }
                    };
                    ComCompletionSink completionSink = new ComCompletionSink();
                    // Serialized once so the text that is logged is exactly the text sent to the
                    // module.
                    string value = JsonConvert.SerializeObject(startParams, Formatting.Indented);
                    logger.Info("ST: StartParams: " + value);
                    nint apiResult = 0;
                    operationHost!.start(value, completionSink, ref apiResult);
                    return COMHelper.SUCCEEDED(completionSink.WaitForResultAsync().GetAwaiter().GetResult());
                }
                catch (COMException ex)
                {
                    logger.Error(ex, $"Split tunneling start failed. ErrorCode: {ex.ErrorCode}");
                    return false;
                }
            }
        }

        public bool stop()
        {
            lock (syncRoot)
            {
                if (operationHost == null)
                {
                    logger.Error("malware protection module interface is null");
                    return false;
                }
                try
                {
                    ComCompletionSink completionSink = new ComCompletionSink();
                    nint apiResult = 0;
                    // Like Uninitialize, stop sends an empty string as its payload.
                    operationHost!.stop(string.Empty, completionSink, ref apiResult);
                    return COMHelper.SUCCEEDED(completionSink.WaitForResultAsync().GetAwaiter().GetResult());
                }
                catch (COMException ex)
                {
                    logger.Error(ex, $"Malware protection initialization failed. ErrorCode: {ex.ErrorCode}");
                    return false;
                }
            }
        }

        /// <summary>
        /// Takes the same inputs as start and builds the same SmartTunnelConfig shape, but sends
        /// it through GetStatus and logs the raw result code before converting it to bool.
        /// </summary>
        public bool RefreshRules(string rules, string physicalGateway, string vpnGateway, string physicalAdapterIndex, string vpnAdapterIndex)
        {
            lock (syncRoot)
            {
                if (operationHost == null)
                {
                    logger.Error("split tunneling module interface is null");
                    return false;
                }
                if (rules.IsNullOrEmpty())
                {
                    logger.Error("Split tunneling rules are null or empty");
                    return false;
                }
                try
                {
                    // Builds the same inner config as start but wraps it in ServiceSettings2
                    // rather than TunnelingSettings.
                    ServiceSettings2 refreshParams = new ServiceSettings2
                    {
                        SplitTunneling = new SmartTunnelConfig
                        {
                            PhysicalGatewayAddress = physicalGateway,
                            VpnGatewayAddress = vpnGateway,
                            PhysicalInterfaceIndex = physicalAdapterIndex,
                            VpnInterfaceIndex = vpnAdapterIndex,
                            Rules = JsonConvert.DeserializeAnonymousType(rules, (object)null)
                        }
                    };
                    ComCompletionSink completionSink = new ComCompletionSink();
                    nint apiResult = 0;
                    operationHost!.GetStatus(JsonConvert.SerializeObject(refreshParams, Formatting.Indented), completionSink, ref apiResult);
                    // The raw result is kept in a variable so it can be logged before being
                    // reduced to success or failure.
                    int hresult = completionSink.WaitForResultAsync().GetAwaiter().GetResult();
                    logger.Info($"SWG: ST: refreshResult: {hresult}");
                    bool succeeded = COMHelper.SUCCEEDED(hresult);
                    return succeeded;
                }
                catch (COMException ex)
                {
                    logger.Error(ex, $"Split tunneling start failed. ErrorCode: {ex.ErrorCode}");
                    return false;
                }
            }
        }

    }
}
