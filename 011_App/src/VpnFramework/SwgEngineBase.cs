/*
 * Drives an IProcessControl engine through init, start, refresh, stop and finalize. Each operation
 * takes syncLock, creates a fresh ComCompletionSink, forwards to the engine and blocks until the
 * sink yields a status, so one instance runs one operation at a time. Subclasses shape the strings
 * sent to the engine by overriding the Build*Params hooks, which default to empty strings. Each
 * operation returns true only when COMHelper.SUCCEEDED accepts the status, and any caught
 * exception becomes false. Init, start and refresh failures are logged and reported as traffic
 * error events, while stop and finalize failures are only logged.
 */
using System;
using System.Runtime.InteropServices;
using ComCallbacks;
using EventReporting;
using ProcessControl;
using DorlaTor.Core.EventReporter;
using DorlaTor.Core.Extensions;
using DorlaTor.Core.Security;
using NLog;
using Ace;

namespace VpnFramework
{
    /*
    * This class contains the main logic for handling security engine operations:
    * - Initializing the security engine
    * - Starting the security engine
    * - Stopping the security engine
    * - Refreshing the local configuration
    * - Finalizing resources
    *
    * The class extracts common code for security engines to avoid code duplication.
    */
    internal class SwgEngineBase<T> : EngineHostBase where T : IProcessControl
    {
        /// <summary>
        /// Receives every error event raised when init, start or refresh fails.
        /// </summary>
        protected readonly EventReporterBase eventReporter;
        private static readonly Logger s_Logger = LogManager.GetCurrentClassLogger();
        protected readonly T securityEngine;
        /// <summary>
        /// Held for the whole of each operation, including the blocking wait for the engine's
        /// completion. A slow engine call therefore delays every other operation on this instance.
        /// </summary>
        protected readonly object syncLock = new object();

        /// <summary>
        /// Prefixes every log line. The constructor always overwrites this initializer value.
        /// </summary>
        protected readonly string engineName = "SwgSecurityEngine";
        public string GetEngineName() {return engineName;}
        public SwgEngineBase(T securityEngineWrapper, EventReporterBase eventReporter, string engineName = null)
        {
            // A null or empty argument falls back to the same default; for example, passing ""
            // still logs as SwgSecurityEngine.
            this.engineName = engineName.IsNullOrEmpty() ? "SwgSecurityEngine" : engineName;
            // A null wrapper throws ArgumentNullException after engineName is set but before
            // eventReporter is.
            securityEngine = securityEngineWrapper ?? throw new ArgumentNullException(nameof(securityEngineWrapper));
            this.eventReporter = eventReporter;
        }

        /// <summary>Prepares params for the engine's Init.</summary>
        protected virtual string BuildInitParams() => string.Empty;

        /// <summary>Prepares params for the engine's Start.</summary>
        protected virtual string BuildStartParams(string userId, string tenantId, string policy) => string.Empty;

        /// <summary>Prepares params for the engine's local configuration refresh.</summary>
        protected virtual string BuildRefreshParams(string userId, string tenantId, string policy) => string.Empty;

        /// <summary>
        /// Virtual, so a subclass can redirect events; the base sends them straight to
        /// eventReporter.
        /// </summary>
        protected virtual void ReportEvent(ReportingEvent reportingEvent)
        {
            eventReporter.ReportEvent(reportingEvent);
        }

        /// <summary>
        /// Builds a Traffic-category event named by eventName and attaches ex, which may be null,
        /// under the onSWGServiceErrorAppear tag.
        /// </summary>
        protected virtual void ReportErrorEvent(string eventName, Exception ex = null)
        {
            eventReporter.ReportEvent(ReportingEvent.BuildEvent("Traffic", eventName)
                .WithException(ex, "onSWGServiceErrorAppear", null));
        }

        public bool InitializeEngine()
        {
            lock (syncLock)
            {
                if (securityEngine == null)
                {
                    s_Logger.Error($"SWG: {engineName}: security engine wrapper is null");
                    return false;
                }
                try
                {
                    s_Logger.Info("SWG: " + engineName + " retrieving initParams");
                    // With the base hook this is an empty string, so the engine is launched with
                    // no parameters unless a subclass overrides BuildInitParams.
                    var initParams = BuildInitParams();
                    s_Logger.Info("SWG: " + engineName + ": initParams: " + LogDataSecurity.RemoveSensitiveData(initParams));
                    // A fresh sink per call ties this wait to this LaunchProcess call alone. With
                    // SwgModuleWrapper, the pre-start callback runs before Initialize.
                    var cb = new ComCompletionSink();
                    securityEngine.LaunchProcess(initParams, cb);
                    // Blocks this thread, with syncLock still held, until the sink produces the
                    // engine's status.
                    var initResult = cb.WaitForResultAsync().GetAwaiter().GetResult();
                    // A failing status is wrapped in a COMException carrying it as the error code,
                    // so the event has the same shape as a thrown failure; the method still
                    // returns false.
                    if (!COMHelper.SUCCEEDED(initResult))
                    {
                        ReportErrorEvent("traffic|swg|init_failed", new COMException($"SWG: {engineName} initialization failed with status {initResult}", initResult));
                    }
                    return COMHelper.SUCCEEDED(initResult);
                }
                catch (COMException ex)
                {
                    // Thrown COM failures are logged with their error code and reported, then
                    // control falls through to return false.
                    s_Logger.Error(ex, $"SWG: {engineName}: initialization failed. ErrorCode: {ex.ErrorCode}");
                    ReportErrorEvent("traffic|swg|init_failed", ex);
                }
                catch (Exception e)
                {
                    s_Logger.Error(e, "SWG: " + engineName + ": initialization failed. Unexpected exception: " + e.Message);
                    ReportErrorEvent("traffic|swg|init_failed", e);
                }
                // Reached only after one of the catch blocks.
                return false;
            }
        }

        public bool FinalizeEngine()
        {
            lock (syncLock)
            {
                if (securityEngine == null)
                {
                    s_Logger.Error("SWG: " + engineName + ": security engine wrapper is null");
                    return false;
                }
                try
                {
                    var cb = new ComCompletionSink();
                    // Finalize always sends empty parameters. With SwgModuleWrapper, this runs the
                    // pre-stop callback and then Subscribe.
                    securityEngine.TerminateProcess(string.Empty, cb);
                    return COMHelper.SUCCEEDED(cb.WaitForResultAsync().GetAwaiter().GetResult());
                }
                catch (COMException ex)
                {
                    // Finalize failures are only logged, never reported as events.
                    s_Logger.Error(ex, $"SWG: {engineName}: module initialization failed. ErrorCode: {ex.ErrorCode}");
                }
                catch (Exception e)
                {
                    s_Logger.Error(e, "SWG: " + engineName + ": finalize failed. Unexpected exception: " + e.Message);
                }
                return false;
            }
        }

        /// <summary>
        /// Virtual, so a subclass may wrap it; the base version requires a non-empty policy.
        /// </summary>
        public virtual bool start(string userId, string tenantId, string policy)
        {
            lock (syncLock)
            {
                if (securityEngine == null)
                {
                    s_Logger.Error("SWG: " + engineName + ": security engine wrapper is null");
                    return false;
                }
                // A null or empty policy ends the call before any parameters are built; for
                // example, start(u, t, "") returns false without touching the engine.
                if (string.IsNullOrEmpty(policy))
                {
                    s_Logger.Error("SWG: " + engineName + ": policy is absent");
                    return false;
                }
                // Logged outside the try, after RemoveSensitiveData has processed the policy.
                s_Logger.Info("SWG: " + engineName + ": policy: " + LogDataSecurity.RemoveSensitiveData(policy));
                try
                {
                    s_Logger.Info("SWG: " + engineName + " retrieving startParams");
                    // userId and tenantId are not checked here; only the hook decides how to use
                    // them.
                    var startParams = BuildStartParams(userId, tenantId, policy);
                    s_Logger.Info("SWG: " + engineName + ": startParams: " + LogDataSecurity.RemoveSensitiveData(startParams));
                    var cb = new ComCompletionSink();
                    securityEngine.start(startParams, cb);
                    var startResult = cb.WaitForResultAsync().GetAwaiter().GetResult();
                    if (!COMHelper.SUCCEEDED(startResult))
                    {
                        // Follows the same failure pattern as init, under the start_failed event
                        // name.
                        ReportErrorEvent("traffic|swg|start_failed", new COMException($"SWG: {engineName} start failed with status {startResult}", startResult));
                    }
                    return COMHelper.SUCCEEDED(startResult);
                }
                catch (COMException ex)
                {
                    s_Logger.Error(ex, $"SWG: {engineName}: start failed. ErrorCode: {ex.ErrorCode}");
                    ReportErrorEvent("traffic|swg|start_failed", ex);
                }
                catch (Exception e)
                {
                    s_Logger.Error(e, "SWG: " + engineName + ": start failed. Unexpected exception: " + e.Message);
                    ReportErrorEvent("traffic|swg|start_failed", e);
                }
                return false;
            }
        }

        /// <summary>
        /// Not virtual and takes no policy; the engine always receives empty parameters.
        /// </summary>
        public bool stop()
        {
            lock (syncLock)
            {
                if (securityEngine == null)
                {
                    s_Logger.Error("SWG: " + engineName + ": security engine wrapper is null");
                    return false;
                }
                try
                {
                    var cb = new ComCompletionSink();
                    securityEngine.stop(string.Empty, cb);
                    // Any failure here, whether a failing status or an exception, yields false
                    // without an error event.
                    return COMHelper.SUCCEEDED(cb.WaitForResultAsync().GetAwaiter().GetResult());
                }
                catch (COMException ex)
                {
                    s_Logger.Error(ex, $"SWG: {engineName}: stop failed. ErrorCode: {ex.ErrorCode}");
                }
                catch (Exception e)
                {
                    s_Logger.Error(e, "SWG: " + engineName + ": stop failed. Unexpected exception: " + e.Message);
                }
                return false;
            }
        }

        /// <summary>
        /// Sent to the engine through QueryProcess; with SwgModuleWrapper that becomes GetStatus.
        /// </summary>
        public bool Refresh(string userId, string tenantId, string policy)
        {
            lock (syncLock)
            {
                if (securityEngine == null)
                {
                    s_Logger.Error("SWG: " + engineName + ": security engine wrapper is null");
                    return false;
                }
                try
                {
                    s_Logger.Info("SWG: " + engineName + " retrieving refreshParams");
                    var refreshParams = BuildRefreshParams(userId, tenantId, policy);
                    s_Logger.Info("SWG: " + engineName + ": refreshParams: " + LogDataSecurity.RemoveSensitiveData(refreshParams));
                    // Checked after logging. Because the base BuildRefreshParams returns an empty
                    // string, Refresh returns false without calling the engine unless a subclass
                    // overrides the hook.
                    if (string.IsNullOrEmpty(refreshParams))
                    {
                        s_Logger.Error("SWG: " + engineName + ": policy is absent");
                        return false;
                    }
                    var cb = new ComCompletionSink();
                    securityEngine.QueryProcess(refreshParams, cb);
                    var refreshResult = cb.WaitForResultAsync().GetAwaiter().GetResult();
                    if (!COMHelper.SUCCEEDED(refreshResult))
                    {
                        // Reported under refresh_failed, in the same way as init and start
                        // failures.
                        ReportErrorEvent("traffic|swg|refresh_failed", new COMException($"SWG: {engineName}: refresh failed with status {refreshResult}", refreshResult));
                    }
                    return COMHelper.SUCCEEDED(refreshResult);
                }
                catch (COMException ex)
                {
                    s_Logger.Error(ex, $"SWG: {engineName}: refresh failed. ErrorCode: {ex.ErrorCode}");
                    ReportErrorEvent("traffic|swg|refresh_failed", ex);
                }
                catch (Exception e)
                {
                    s_Logger.Error(e, "SWG: " + engineName + ": refresh failed. Unexpected exception: " + e.Message);
                    ReportErrorEvent("traffic|swg|refresh_failed", e);
                }
                return false;
            }
        }

        /// <summary>
        /// The base version accepts every string, null included.
        /// </summary>
        public virtual bool IsConfigurationValid(string config) => true;
    }
}
