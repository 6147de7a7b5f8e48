/*
 * Drives a security engine through five blocking operations: Init, Start, Refresh, stop and
 * FinalizeModule. Each one calls a single engine method with a new EngineResultSink and waits on
 * that sink for an integer status. All of them run inside a lock on syncRoot, so calls on one
 * instance never overlap, and each turns a failing status or an exception into a false return.
 * Subclasses supply parameter strings through the virtual GetInitParams, GetStartParams and
 * GetRefreshParams hooks, which return empty strings here. Failures of Init, Start and Refresh are
 * also sent to the event reporter, while stop and FinalizeModule only log theirs.
 */
using System;
using System.Runtime.InteropServices;
using DorlaTor.Core.EventReporter;
using DorlaTor.Core.Extensions;

namespace SwgSecurity
{
    /// <summary>
    /// Implements a wrapper around the secure web security engine dll. Provides methods for starting, 
    /// managing and stopping the secure web security engine
    /// </summary>
    internal class SecurityEngineBase<TEngine> : SecurityEngineWrapperBase
        where TEngine : ISecurityEngine
    {
        #region Variables

        /// <summary>
        /// Used when the constructor receives a null or empty name.
        /// </summary>
        private static readonly string DefaultEngineName = "SwgSecurityEngine";
        private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();
        /// <summary>
        /// The constructor always replaces this initializer with the name it was given or
        /// DefaultEngineName, and the value labels log lines and exception messages.
        /// </summary>
        protected readonly string engineName = "SwgSecurityEngine";
        /// <summary>
        /// Guards every public operation, including the blocking wait for the engine's result, so
        /// one slow engine call holds up all other calls on this instance.
        /// </summary>
        protected readonly object syncRoot;
        protected readonly IEventReporter eventReporter;
        private TEngine securityEngine;

        #endregion

        #region Properties

        public string GetEngineName() => engineName;

        #endregion

        #region Constructor

        /// <summary>
        /// Initializes a new instance of the SecurityEngineBase class.
        /// </summary>
        /// <param name="securityEngineWrapper">The security engine instance.</param>
        public SecurityEngineBase(TEngine securityEngineWrapper, IEventReporter eventReporter, string engineName = null)
        {
            syncRoot = new object();
            this.engineName = string.IsNullOrEmpty(engineName) ? DefaultEngineName : engineName;
            // Both arguments are required; eventReporter is checked first, so when both are null
            // the exception names eventReporter.
            if (eventReporter == null)
            {
                throw new ArgumentNullException(nameof(eventReporter));
            }

            if (securityEngineWrapper == null)
            {
                throw new ArgumentNullException(nameof(securityEngineWrapper));
            }

            this.eventReporter = eventReporter;
            securityEngine = securityEngineWrapper;
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// With these default hooks, Init and Start pass an empty parameter string to the engine,
        /// and Refresh stops at its empty-parameters check and returns false.
        /// </summary>
        protected virtual string GetInitParams() =>
            string.Empty;

        protected virtual string GetStartParams(string ipAddress, string dns2, string policy) =>
            string.Empty;

        protected virtual string GetRefreshParams(string ipAddress, string dns2, string policy) =>
            string.Empty;

        protected virtual void ReportEvent(ReportingEvent reportingEvent)
        {
            eventReporter.SGZ3pV5ljCN(reportingEvent);
        }

        /// <summary>
        /// ex defaults to null, so an event can be reported without an exception; the event is
        /// built from "Traffic" and eventName, with onSWGServiceErrorAppear attached to the
        /// exception.
        /// </summary>
        protected virtual void ReportError(string eventName, Exception ex = null)
        {
            eventReporter.SGZ3pV5ljCN(
                ReportingEvent.BuildEvent("Traffic", eventName)
                                  .WithException(ex, "onSWGServiceErrorAppear", null));
        }

        public bool Init()
        {
            lock (syncRoot)
            {
                if (securityEngine == null)
                {
                    Logger.Error($"SWG: {engineName}: security engine wrapper is null");
                    return false;
                }

                try
                {
                    Logger.Info($"SWG: {engineName} retrieving initParams");
                    string swgInitParams = GetInitParams();

                    Logger.Info($"SWG: {engineName}: initParams: {swgInitParams}");

                    var completionCallback = new EngineResultSink();
                    securityEngine.sd8J3Bstwfk(swgInitParams, completionCallback);

                    // GetAwaiter().GetResult() blocks this thread, while it holds the lock, until
                    // the sink's task completes. It rethrows a faulted task's own exception rather
                    // than an AggregateException, so the COMException handler below can catch it.
                    int hr = completionCallback.e2w3g3CHYYp().GetAwaiter().GetResult();
                    if (!hr.SUCCEEDED())
                    {
                        // A failing status is not thrown: the COMException that carries hr as its
                        // error code is built only to be reported, and the method still returns
                        // false.
                        ReportError("traffic|swg|init_failed",
                            new COMException($"SWG: {engineName} initialization failed with status {hr}", hr));
                    }

                    return hr.SUCCEEDED();
                }
                catch (COMException ex)
                {
                    // Exceptions from the engine call or from the wait are logged and reported
                    // here or in the handler below, and then false is returned.
                    Logger.Error($"SWG: {engineName}: initialization failed. ErrorCode: {ex.ErrorCode}", ex);
                    ReportError("traffic|swg|init_failed", ex);
                }
                catch (Exception ex)
                {
                    Logger.Error(ex,
                        $"SWG: {engineName}: initialization failed. Unexpected exception: {ex.Message}");
                    ReportError("traffic|swg|init_failed", ex);
                }

                return false;
            }
        }

        public bool FinalizeModule()
        {
            lock (syncRoot)
            {
                if (securityEngine == null)
                {
                    Logger.Error($"SWG: {engineName}: security engine wrapper is null");
                    return false;
                }

                try
                {
                    var completionCallback = new EngineResultSink();
                    // Finalizing sends an empty parameter string and uses no hook; failures are
                    // logged but not reported.
                    securityEngine.bb5J3Z3MAcq(string.Empty, completionCallback);

                    return completionCallback.e2w3g3CHYYp().GetAwaiter().GetResult().SUCCEEDED();
                }
                catch (COMException ex)
                {
                    Logger.Error($"SWG: {engineName}: module initialization failed. ErrorCode: {ex.ErrorCode}", ex);
                }
                catch (Exception ex)
                {
                    Logger.Error(ex, $"SWG: {engineName}: finalize failed. Unexpected exception: {ex.Message}");
                }

                return false;
            }
        }

        public virtual bool Start(string ipAddress, string dns2, string policy)
        {
            lock (syncRoot)
            {
                if (securityEngine == null)
                {
                    Logger.Error($"SWG: {engineName}: security engine wrapper is null");
                    return false;
                }

                // A null or empty policy is rejected before GetStartParams runs, so overrides
                // never receive one.
                if (string.IsNullOrEmpty(policy))
                {
                    Logger.Error($"SWG: {engineName}: policy is absent");
                    return false;
                }

                // Both the policy and the start parameters go through RemoveSensitiveData before
                // they are logged.
                Logger.Info($"SWG: {engineName}: policy: {DorlaTor.Core.Security.LogDataSecurity.RemoveSensitiveData(policy)}");

                try
                {
                    Logger.Info($"SWG: {engineName} retrieving startParams");
                    string swgStartParams = GetStartParams(ipAddress, dns2, policy);

                    Logger.Info($"SWG: {engineName}: startParams: {DorlaTor.Core.Security.LogDataSecurity.RemoveSensitiveData(swgStartParams)}");

                    var completionCallback = new EngineResultSink();
                    securityEngine.OwPJ3HTLPSY(swgStartParams, completionCallback);

                    int hr = completionCallback.e2w3g3CHYYp().GetAwaiter().GetResult();
                    if (!hr.SUCCEEDED())
                    {
                        ReportError("traffic|swg|start_failed",
                            new COMException($"SWG: {engineName} start failed with status {hr}", hr));
                    }

                    return hr.SUCCEEDED();
                }
                catch (COMException ex)
                {
                    Logger.Error($"SWG: {engineName}: start failed. ErrorCode: {ex.ErrorCode}", ex);
                    ReportError("traffic|swg|start_failed", ex);
                }
                catch (Exception ex)
                {
                    Logger.Error(ex, $"SWG: {engineName}: start failed. Unexpected exception: {ex.Message}");
                    ReportError("traffic|swg|start_failed", ex);
                }

                return false;
            }
        }

        /// <summary>
        /// Like FinalizeModule, stop sends an empty parameter string and only logs failures.
        /// </summary>
        public bool stop()
        {
            lock (syncRoot)
            {
                if (securityEngine == null)
                {
                    Logger.Error($"SWG: {engineName}: security engine wrapper is null");
                    return false;
                }

                try
                {
                    var completionCallback = new EngineResultSink();
                    securityEngine.stop(string.Empty, completionCallback);

                    return completionCallback.e2w3g3CHYYp().GetAwaiter().GetResult().SUCCEEDED();
                }
                catch (COMException ex)
                {
                    Logger.Error($"SWG: {engineName}: stop failed. ErrorCode: {ex.ErrorCode}", ex);
                }
                catch (Exception ex)
                {
                    Logger.Error(ex, $"SWG: {engineName}: stop failed. Unexpected exception: {ex.Message}");
                }

                return false;
            }
        }

        public bool Refresh(string ipAddress, string dns2, string policy)
        {
            lock (syncRoot)
            {
                if (securityEngine == null)
                {
                    Logger.Error($"SWG: {engineName}: security engine wrapper is null");
                    return false;
                }

                try
                {
                    Logger.Info($"SWG: {engineName} retrieving refreshParams");
                    string swgRefreshParams = GetRefreshParams(ipAddress, dns2, policy);

                    Logger.Info($"SWG: {engineName}: refreshParams: {DorlaTor.Core.Security.LogDataSecurity.RemoveSensitiveData(swgRefreshParams)}");

                    // Unlike Start, Refresh checks the parameter string the hook produced, not the
                    // policy, so an empty result returns false before the engine is called.
                    if (string.IsNullOrEmpty(swgRefreshParams))
                    {
                        Logger.Error($"SWG: {engineName}: policy is absent");
                        return false;
                    }

                    var completionCallback = new EngineResultSink();
                    securityEngine.XoaJ3kodWFc(swgRefreshParams, completionCallback);

                    int hr = completionCallback.e2w3g3CHYYp().GetAwaiter().GetResult();
                    if (!hr.SUCCEEDED())
                    {
                        ReportError("traffic|swg|refresh_failed",
                            new COMException($"SWG: {engineName}: refresh failed with status {hr}", hr));
                    }

                    return hr.SUCCEEDED();
                }
                catch (COMException ex)
                {
                    Logger.Error($"SWG: {engineName}: refresh failed. ErrorCode: {ex.ErrorCode}", ex);
                    ReportError("traffic|swg|refresh_failed", ex);
                }
                catch (Exception ex)
                {
                    Logger.Error(ex, $"SWG: {engineName}: refresh failed. Unexpected exception: {ex.Message}");
                    ReportError("traffic|swg|refresh_failed", ex);
                }

                return false;
            }
        }
        #endregion
    }
}
