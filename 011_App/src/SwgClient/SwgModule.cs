/*
 * Drives a security engine wrapper through its lifecycle: initialize, start, refresh, stop and
 * finalize, each as a blocking call that returns a bool. Every operation takes the shared lock,
 * hands the wrapper a parameter string and a new ResultCallback, then waits for the callback's
 * status and judges it with the SUCCEEDED extension. Initialize, start and Refresh build their
 * parameters through overridable hooks and report failures through the event reporter.
 * FinalizeEngine and Stop pass an empty string and only log. All caught exceptions become false,
 * so callers see only a success flag.
 */
using Ace;
using NLog;
using DorlaTor.Core.EventReporter;
using DorlaTor.Core.Extensions;
using DorlaTor.Core.Security;
using System;
using System.Runtime.InteropServices;
using AsyncResults;

namespace SwgClient
{
    /// <summary>
    /// The wrapper is a type parameter, so derived classes see securityEngineWrapper as TWrapper
    /// rather than as the interface.
    /// </summary>
    internal class SwgModule<TWrapper> : SwgContracts.ISwgModule where TWrapper : SecurityEngineInterop.ISecurityEngineWrapper
    {
        private static readonly Logger Logger;

        protected readonly string engineName;

        /// <summary>
        /// Serialises the five lifecycle calls on one instance, so only one wrapper call and its
        /// wait run at a time.
        /// </summary>
        protected readonly object syncRoot;

        protected readonly DorlaTor.Core.EventReporter.IEventReporter eventReporter;

        protected readonly TWrapper securityEngineWrapper;

        public string EngineName
        {
            get { return engineName; }
        }

        /// <summary>
        /// A null wrapper throws ArgumentNullException; eventReporter is stored without a check.
        /// </summary>
        public SwgModule(TWrapper securityEngineWrapper, DorlaTor.Core.EventReporter.IEventReporter eventReporter, string engineName = null)
        {
            this.engineName = "SwgSecurityEngine";
            syncRoot = new object();
            // For engineName null or "", the extension check makes the name "SwgSecurityEngine".
            // Otherwise the given name is kept and prefixes every log line.
            this.engineName = (engineName.IsNullOrEmpty() ? "SwgSecurityEngine" : engineName);
            if (securityEngineWrapper == null)
            {
                throw new ArgumentNullException("securityEngineWrapper");
            }

            this.eventReporter = eventReporter;
            this.securityEngineWrapper = securityEngineWrapper;
        }

        /// <summary>
        /// The base hooks return "", so a subclass must override them to send real parameters to
        /// the engine.
        /// </summary>
        protected virtual string BuildInitParams()
        {
            return string.Empty;
        }

        protected virtual string BuildStartParams(string userId, string tenantId, string policy)
        {
            return string.Empty;
        }

        protected virtual string BuildRefreshParams(string userId, string tenantId, string policy)
        {
            return string.Empty;
        }

        protected virtual void ReportEvent(ReportingEvent reportingEvent)
        {
            eventReporter.ReportEvent(reportingEvent);
        }

        /// <summary>
        /// Builds a "Traffic" event with the given name and attaches the exception, which may be
        /// null, under "onSWGServiceErrorAppear".
        /// </summary>
        protected virtual void ReportError(string eventName, Exception exception = null)
        {
            eventReporter.ReportEvent(ReportingEvent.BuildEvent("Traffic", eventName).WithException(exception, "onSWGServiceErrorAppear", null));
        }

        public bool Initialize()
        {
            lock (syncRoot)
            {
                if (securityEngineWrapper == null)
                {
                    Logger.Error("SWG: " + engineName + ": security engine wrapper is null");
                    return false;
                }

                try
                {
                    Logger.Info("SWG: " + engineName + " retrieving initParams");
                    string text = BuildInitParams();
                    // Parameters are logged only after RemoveSensitiveData has processed them.
                    Logger.Info("SWG: " + engineName + ": initParams: " + LogDataSecurity.RemoveSensitiveData(text));
                    // A new callback is made for each call, because its task can complete only
                    // once.
                    ResultCallback resultCallback = new ResultCallback();
                    securityEngineWrapper.Initialize(text, resultCallback);
                    // Blocks this thread, with syncRoot still held, until the wrapper calls
                    // OnCompleted on this callback.
                    int num = resultCallback.GetResultAsync().GetAwaiter().GetResult();
                    if (!num.SUCCEEDED())
                    {
                        // A failing status is wrapped in a COMException that carries it as the
                        // error code. The exception is only reported, not thrown, so the catch
                        // blocks below do not see it.
                        ReportError("traffic|swg|init_failed", new COMException($"SWG: {engineName} initialization failed with status {num}", num));
                    }

                    return num.SUCCEEDED();
                }
                catch (COMException ex)
                {
                    // Handles COMExceptions thrown by the wrapper call itself, as opposed to a
                    // failing status returned through the callback.
                    Logger.Error($"SWG: {engineName}: initialization failed. ErrorCode: {ex.ErrorCode}", ex);
                    ReportError("traffic|swg|init_failed", ex);
                }
                catch (Exception ex2)
                {
                    Logger.Error(ex2, "SWG: " + engineName + ": initialization failed. Unexpected exception: " + ex2.Message);
                    ReportError("traffic|swg|init_failed", ex2);
                }

                // Reached only after one of the catch blocks above.
                return false;
            }
        }

        public bool FinalizeEngine()
        {
            lock (syncRoot)
            {
                if (securityEngineWrapper == null)
                {
                    Logger.Error("SWG: " + engineName + ": security engine wrapper is null");
                    return false;
                }

                try
                {
                    ResultCallback resultCallback = new ResultCallback();
                    // No parameter hook is used here: the engine always gets an empty string.
                    securityEngineWrapper.FinalizeEngine(string.Empty, resultCallback);
                    // Failures here are only logged, never sent to the event reporter.
                    return resultCallback.GetResultAsync().GetAwaiter().GetResult().SUCCEEDED();
                }
                catch (COMException ex)
                {
                    Logger.Error($"SWG: {engineName}: module initialization failed. ErrorCode: {ex.ErrorCode}", ex);
                }
                catch (Exception ex2)
                {
                    Logger.Error(ex2, "SWG: " + engineName + ": finalize failed. Unexpected exception: " + ex2.Message);
                }

                return false;
            }
        }

        /// <summary>
        /// Virtual, so subclasses can replace the whole start sequence.
        /// </summary>
        public virtual bool start(string userId, string tenantId, string policy)
        {
            lock (syncRoot)
            {
                if (securityEngineWrapper == null)
                {
                    Logger.Error("SWG: " + engineName + ": security engine wrapper is null");
                    return false;
                }

                // An empty or null policy returns false before the hook or the wrapper is called,
                // and nothing is reported.
                if (string.IsNullOrEmpty(policy))
                {
                    Logger.Error("SWG: " + engineName + ": policy is absent");
                    return false;
                }

                Logger.Info("SWG: " + engineName + ": policy: " + LogDataSecurity.RemoveSensitiveData(policy));
                try
                {
                    Logger.Info("SWG: " + engineName + " retrieving startParams");
                    string text = BuildStartParams(userId, tenantId, policy);
                    Logger.Info("SWG: " + engineName + ": startParams: " + LogDataSecurity.RemoveSensitiveData(text));
                    ResultCallback resultCallback = new ResultCallback();
                    securityEngineWrapper.start(text, resultCallback);
                    int num = resultCallback.GetResultAsync().GetAwaiter().GetResult();
                    if (!num.SUCCEEDED())
                    {
                        ReportError("traffic|swg|start_failed", new COMException($"SWG: {engineName} start failed with status {num}", num));
                    }

                    return num.SUCCEEDED();
                }
                catch (COMException ex)
                {
                    Logger.Error($"SWG: {engineName}: start failed. ErrorCode: {ex.ErrorCode}", ex);
                    ReportError("traffic|swg|start_failed", ex);
                }
                catch (Exception ex2)
                {
                    Logger.Error(ex2, "SWG: " + engineName + ": start failed. Unexpected exception: " + ex2.Message);
                    ReportError("traffic|swg|start_failed", ex2);
                }

                return false;
            }
        }

        public bool Stop()
        {
            lock (syncRoot)
            {
                if (securityEngineWrapper == null)
                {
                    Logger.Error("SWG: " + engineName + ": security engine wrapper is null");
                    return false;
                }

                try
                {
                    ResultCallback resultCallback = new ResultCallback();
                    // Stop uses the same pattern as FinalizeEngine: empty parameters, a blocking
                    // wait and log-only failure handling.
                    securityEngineWrapper.stop(string.Empty, resultCallback);
                    return resultCallback.GetResultAsync().GetAwaiter().GetResult().SUCCEEDED();
                }
                catch (COMException ex)
                {
                    Logger.Error($"SWG: {engineName}: stop failed. ErrorCode: {ex.ErrorCode}", ex);
                }
                catch (Exception ex2)
                {
                    Logger.Error(ex2, "SWG: " + engineName + ": stop failed. Unexpected exception: " + ex2.Message);
                }

                return false;
            }
        }

        public bool Refresh(string userId, string tenantId, string policy)
        {
            lock (syncRoot)
            {
                if (securityEngineWrapper == null)
                {
                    Logger.Error("SWG: " + engineName + ": security engine wrapper is null");
                    return false;
                }

                try
                {
                    Logger.Info("SWG: " + engineName + " retrieving refreshParams");
                    // The policy itself is not checked here, only the parameters built from it.
                    string text = BuildRefreshParams(userId, tenantId, policy);
                    Logger.Info("SWG: " + engineName + ": refreshParams: " + LogDataSecurity.RemoveSensitiveData(text));
                    // With the base BuildRefreshParams returning "", this check makes Refresh
                    // return false without calling the wrapper. The log still says the policy is
                    // absent.
                    if (string.IsNullOrEmpty(text))
                    {
                        Logger.Error("SWG: " + engineName + ": policy is absent");
                        return false;
                    }

                    ResultCallback resultCallback = new ResultCallback();
                    securityEngineWrapper.Refresh(text, resultCallback);
                    int num = resultCallback.GetResultAsync().GetAwaiter().GetResult();
                    if (!num.SUCCEEDED())
                    {
                        ReportError("traffic|swg|refresh_failed", new COMException($"SWG: {engineName}: refresh failed with status {num}", num));
                    }

                    return num.SUCCEEDED();
                }
                catch (COMException ex)
                {
                    Logger.Error($"SWG: {engineName}: refresh failed. ErrorCode: {ex.ErrorCode}", ex);
                    ReportError("traffic|swg|refresh_failed", ex);
                }
                catch (Exception ex2)
                {
                    Logger.Error(ex2, "SWG: " + engineName + ": refresh failed. Unexpected exception: " + ex2.Message);
                    ReportError("traffic|swg|refresh_failed", ex2);
                }

                return false;
            }
        }

        /// <summary>
        /// The base version accepts every policy; nothing in this class calls it.
        /// </summary>
        public virtual bool ValidatePolicy(string policy)
        {
            return true;
        }

        static SwgModule()
        {
            // Gives the logger the class's name; it is shared by all instances of each closed
            // generic type.
            Logger = LogManager.GetCurrentClassLogger();
        }
    }
}
