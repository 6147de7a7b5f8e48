/*
 * Wraps a native security engine handle and drives its lifecycle. Initialize, Start, Refresh, stop
 * and FinalizeEngine each call one engine method with a parameter string and a new
 * CompletionCallback, then block until the callback delivers a status. Subclasses supply the
 * parameter strings by overriding GetInitParams, GetStartParams and GetRefreshParams, which return
 * empty strings here. All five lifecycle calls take the same lock, so an instance runs one engine
 * call at a time. Failures return false instead of throwing; Initialize, Start and Refresh also
 * send a report, while stop and FinalizeEngine only log.
 */
using System;
using System.Runtime.InteropServices;
using Ace;
using NLog;
using DorlaTor.Core.EventReporter;
using DorlaTor.Core.Extensions;
using DorlaTor.Core.Security;
using SecurityEngineCallbacks;

namespace SwgSecurity
{
    internal class SwgEngineBase<TEngine> : NXTRf2Ey1telUNvK7dh.ISecurityEngine where TEngine : oCSQvCuieBUUAlOUxOH.IEngineHandle
    {
        private static readonly Logger logger;

        /// <summary>
        /// Name used in each log line and COMException message, defaulting to SwgSecurityEngine.
        /// </summary>
        protected readonly string engineName;

        /// <summary>
        /// Held for the whole of each lifecycle call, including the blocking wait for the engine's
        /// callback.
        /// </summary>
        protected readonly object syncRoot;

        protected readonly DorlaTor.Core.EventReporter.IEventReporter reporter;

        protected readonly TEngine securityEngine;

        public string EngineName() => engineName;

        public SwgEngineBase(TEngine securityEngineWrapper, DorlaTor.Core.EventReporter.IEventReporter reporter, string engineName = null)
        {
            syncRoot = new object();
            // A null or empty name falls back to the default, so passing an empty string gives
            // SwgSecurityEngine.
            this.engineName = (engineName.IsNullOrEmpty() ? "SwgSecurityEngine" : engineName);
            // This check runs after the name is set, so a null wrapper throws before the reporter
            // and engine fields are assigned.
            if (securityEngineWrapper == null)
            {
                throw new ArgumentNullException("securityEngineWrapper");
            }
            this.reporter = reporter;
            securityEngine = securityEngineWrapper;
        }

        /// <summary>
        /// The default init parameters are empty, and the empty string is passed to the engine
        /// unchanged.
        /// </summary>
        protected virtual string GetInitParams()
        {
            return string.Empty;
        }

        /// <summary>
        /// Receives account, session and policy, but the base ignores all three.
        /// </summary>
        protected virtual string GetStartParams(string account, string session, string policy)
        {
            return string.Empty;
        }

        /// <summary>
        /// With this default, Refresh returns false before reaching the engine, because it rejects
        /// empty refresh parameters.
        /// </summary>
        protected virtual string GetRefreshParams(string account, string session, string policy)
        {
            return string.Empty;
        }

        /// <summary>
        /// Sends a prebuilt event to the reporter unchanged.
        /// </summary>
        protected virtual void ReportError(ReportingEvent reportingEvent)
        {
            reporter.vN8nyrfm2Kg(reportingEvent);
        }

        /// <summary>
        /// Builds a Traffic event named eventName and attaches the exception, which may be null,
        /// under onSWGServiceErrorAppear.
        /// </summary>
        protected virtual void ReportError(string eventName, Exception exception = null)
        {
            reporter.vN8nyrfm2Kg(ReportingEvent.BuildEvent("Traffic", eventName).WithException(exception, "onSWGServiceErrorAppear", null));
        }

        public bool Initialize()
        {
            lock (syncRoot)
            {
                if (securityEngine == null)
                {
                    logger.Error("SWG: " + engineName + ": security engine wrapper is null");
                    return false;
                }
                try
                {
                    logger.Info("SWG: " + engineName + " retrieving initParams");
                    // GetInitParams runs inside the try, so an exception from an override is
                    // caught, reported as init_failed, and yields false.
                    string initParams = GetInitParams();
                    logger.Info("SWG: " + engineName + ": initParams: " + initParams);
                    // A new callback for each call keeps one completion source per engine request.
                    CompletionCallback callback = new CompletionCallback();
                    int status;
                    securityEngine.EPvn5bluG3Z(initParams, callback);
                    // Blocks this thread, still holding the lock, until the engine calls
                    // OnCompleted with its status.
                    status = callback.WaitForResultAsync().GetAwaiter().GetResult();
                    // A non-success status is not thrown; it is wrapped in a COMException that
                    // carries the status, only so the report has an error code.
                    if (!COMHelper.SUCCEEDED(status))
                    {
                        ReportError("traffic|swg|init_failed", new COMException($"SWG: {engineName} initialization failed with status {status}", status));
                    }
                    return COMHelper.SUCCEEDED(status);
                }
                catch (COMException ex)
                {
                    // COMException is caught first so its ErrorCode reaches the log; both catch
                    // paths report init_failed and then fall through to return false.
                    logger.Error<COMException>($"SWG: {engineName}: initialization failed. ErrorCode: {ex.ErrorCode}", ex);
                    ReportError("traffic|swg|init_failed", (Exception)ex);
                }
                catch (Exception exception)
                {
                    logger.Error(exception, "SWG: " + engineName + ": initialization failed. Unexpected exception: " + exception.Message);
                    ReportError("traffic|swg|init_failed", exception);
                }
                // Reached only after an exception, because a returned status exits earlier.
                return false;
            }
        }

        public bool FinalizeEngine()
        {
            lock (syncRoot)
            {
                if (securityEngine == null)
                {
                    logger.Error("SWG: " + engineName + ": security engine wrapper is null");
                    return false;
                }
                try
                {
                    CompletionCallback callback = new CompletionCallback();
                    // Finalize sends an empty parameter string, and its status is returned without
                    // a report.
                    securityEngine.eykn563Hqyv(string.Empty, callback);
                    return COMHelper.SUCCEEDED(callback.WaitForResultAsync().GetAwaiter().GetResult());
                }
                catch (COMException ex)
                {
                    logger.Error<COMException>($"SWG: {engineName}: module initialization failed. ErrorCode: {ex.ErrorCode}", ex);
                }
                catch (Exception exception)
                {
                    logger.Error(exception, "SWG: " + engineName + ": finalize failed. Unexpected exception: " + exception.Message);
                }
                return false;
            }
        }

        public virtual bool Start(string account, string session, string policy)
        {
            lock (syncRoot)
            {
                if (securityEngine == null)
                {
                    logger.Error("SWG: " + engineName + ": security engine wrapper is null");
                    return false;
                }
                // Start refuses a null or empty policy before calling GetStartParams, so the
                // engine is not called without a policy.
                if (string.IsNullOrEmpty(policy))
                {
                    logger.Error("SWG: " + engineName + ": policy is absent");
                    return false;
                }
                // Both the policy and the start parameters go through RemoveSensitiveData before
                // they are logged.
                logger.Info("SWG: " + engineName + ": policy: " + LogDataSecurity.RemoveSensitiveData(policy));
                try
                {
                    logger.Info("SWG: " + engineName + " retrieving startParams");
                    string startParams = GetStartParams(account, session, policy);
                    logger.Info("SWG: " + engineName + ": startParams: " + LogDataSecurity.RemoveSensitiveData(startParams));
                    CompletionCallback callback = new CompletionCallback();
                    int status;
                    // Unlike Refresh, Start still passes empty start parameters to the engine.
                    securityEngine.RLEn5XZY4gq(startParams, callback);
                    status = callback.WaitForResultAsync().GetAwaiter().GetResult();
                    if (!COMHelper.SUCCEEDED(status))
                    {
                        ReportError("traffic|swg|start_failed", new COMException($"SWG: {engineName} start failed with status {status}", status));
                    }
                    return COMHelper.SUCCEEDED(status);
                }
                catch (COMException ex)
                {
                    logger.Error<COMException>($"SWG: {engineName}: start failed. ErrorCode: {ex.ErrorCode}", ex);
                    ReportError("traffic|swg|start_failed", (Exception)ex);
                }
                catch (Exception exception)
                {
                    logger.Error(exception, "SWG: " + engineName + ": start failed. Unexpected exception: " + exception.Message);
                    ReportError("traffic|swg|start_failed", exception);
                }
                return false;
            }
        }

        /// <summary>
        /// Mirrors FinalizeEngine: it sends an empty parameter string, returns the status, and only
        /// logs failures.
        /// </summary>
        public bool stop()
        {
            lock (syncRoot)
            {
                if (securityEngine == null)
                {
                    logger.Error("SWG: " + engineName + ": security engine wrapper is null");
                    return false;
                }
                try
                {
                    CompletionCallback callback = new CompletionCallback();
                    securityEngine.stop(string.Empty, callback);
                    return COMHelper.SUCCEEDED(callback.WaitForResultAsync().GetAwaiter().GetResult());
                }
                catch (COMException ex)
                {
                    logger.Error<COMException>($"SWG: {engineName}: stop failed. ErrorCode: {ex.ErrorCode}", ex);
                }
                catch (Exception exception)
                {
                    logger.Error(exception, "SWG: " + engineName + ": stop failed. Unexpected exception: " + exception.Message);
                }
                return false;
            }
        }

        public bool Refresh(string account, string session, string policy)
        {
            lock (syncRoot)
            {
                if (securityEngine == null)
                {
                    logger.Error("SWG: " + engineName + ": security engine wrapper is null");
                    return false;
                }
                try
                {
                    logger.Info("SWG: " + engineName + " retrieving refreshParams");
                    // The emptiness check below tests the built parameters, not the policy
                    // argument. For example, a valid policy with the base GetRefreshParams still
                    // gives an empty string and a false result.
                    string refreshParams = GetRefreshParams(account, session, policy);
                    logger.Info("SWG: " + engineName + ": refreshParams: " + LogDataSecurity.RemoveSensitiveData(refreshParams));
                    if (string.IsNullOrEmpty(refreshParams))
                    {
                        logger.Error("SWG: " + engineName + ": policy is absent");
                        return false;
                    }
                    CompletionCallback callback = new CompletionCallback();
                    int status;
                    securityEngine.hMYn5f7j1OF(refreshParams, callback);
                    status = callback.WaitForResultAsync().GetAwaiter().GetResult();
                    if (!COMHelper.SUCCEEDED(status))
                    {
                        // Refresh failures are reported under refresh_failed, following the same
                        // pattern as init and start.
                        ReportError("traffic|swg|refresh_failed", new COMException($"SWG: {engineName}: refresh failed with status {status}", status));
                    }
                    return COMHelper.SUCCEEDED(status);
                }
                catch (COMException ex)
                {
                    logger.Error<COMException>($"SWG: {engineName}: refresh failed. ErrorCode: {ex.ErrorCode}", ex);
                    ReportError("traffic|swg|refresh_failed", (Exception)ex);
                }
                catch (Exception exception)
                {
                    logger.Error(exception, "SWG: " + engineName + ": refresh failed. Unexpected exception: " + exception.Message);
                    ReportError("traffic|swg|refresh_failed", exception);
                }
                return false;
            }
        }

        /// <summary>
        /// The base accepts every policy, including a null or empty one.
        /// </summary>
        public virtual bool IsPolicyAccepted(string policy)
        {
            return true;
        }

        /// <summary>
        /// Creates the shared logger once for each closed generic type, since static fields are
        /// kept per constructed type.
        /// </summary>
        static SwgEngineBase()
        {
            logger = LogManager.GetCurrentClassLogger();
        }
    }
}
