/*
 * Drives an ISwgEngineWrapper through init, start, refresh, stop and finalize calls and turns each
 * outcome into a bool. Each public lifecycle method takes the same lock, creates a new ComOutput,
 * hands it to the wrapper, then blocks on WaitResultAsync and tests the returned status with
 * COMHelper.SUCCEEDED. The parameter strings come from the virtual Get*Params hooks, which return
 * empty here, so subclasses must provide real content. Initialize, Start and Refresh log failures
 * and send them to the ReportEventSink, while Shutdown and stop only log them. The class keeps no
 * lifecycle state, so it does not enforce any call order.
 */
using DorlaTor.Core.EventReporter;
using System;
using System.Runtime.InteropServices;

namespace SwgIntegration
{
    internal class SwgSecurityEngine<T> : EngineBase where T : ISwgEngineWrapper
    {
        protected readonly string engineName;
        /// <summary>
        /// Initialize, Shutdown, Start, stop and Refresh each hold this lock across the wrapper
        /// call and the wait, so these operations on one instance run one at a time.
        /// </summary>
        protected readonly object syncRoot;
        protected readonly ReportEventSink eventReporter;
        
        private readonly static string kDefaultName = "SwgSecurityEngine";
        /// <summary>
        /// Assigned only in the constructor and never cleared in this class, yet every lifecycle
        /// method checks it for null before use.
        /// </summary>
        private T m_securityEngine;

        /// <summary>
        /// Reads the readonly name without taking the lock.
        /// </summary>
        public string EngineName() {
			return engineName;
		}
		private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();

        public SwgSecurityEngine(T securityEngineWrapper, ReportEventSink reporter, string engineName = null)
        {
            // The name is resolved and the lock is created before the null checks below, so a
            // throwing constructor has already done that work. A name that
            // Ace.StringExtensions.IsNullOrEmpty rejects is replaced by kDefaultName.
            this.engineName = Ace.StringExtensions.IsNullOrEmpty(engineName) ? kDefaultName : engineName;
            syncRoot = new object();

            if (reporter == null)
            {
                throw new ArgumentNullException("eventReporter");
            }

            if (securityEngineWrapper == null)
            {
                throw new ArgumentNullException("securityEngineWrapper");
            }

            eventReporter = reporter;
            m_securityEngine = securityEngineWrapper;
        }

        /// <summary>
        /// Returns initialization parameters
        /// </summary>
        protected virtual string GetInitParams()
        {
            // Empty default; Initialize passes whatever this returns directly to the wrapper's
            // Init.
            return string.Empty;
        }

        /// <summary>
        /// Returns start parameters
        /// </summary>
        protected virtual string GetStartParams(string clientId, string licenseKey, string policy)
        {
            // Empty default; Start forwards the result even when it is empty, because Start checks
            // only the policy argument beforehand.
            return string.Empty;
        }

        /// <summary>
        /// Returns refresh parameters
        /// </summary>
        protected virtual string GetRefreshParams(string clientId, string licenseKey, string policy)
        {
            // Empty default, so Refresh returns false without calling the wrapper unless a
            // subclass returns non-empty text.
            return string.Empty;
        }

        /// <summary>
        /// Report an event
        /// </summary>
        /// <param name="reportingEvent">Event to report</param>
        protected virtual void ReportEvent(ReportingEvent reportingEvent)
        {
            eventReporter.ReportEvent(reportingEvent);
        }

        /// <summary>
        /// Report an event
        /// </summary>
        /// <param name="metric">Metric optimized to return short information about the reason of an error</param>
        /// <param name="e">Exception to report</param>
        protected virtual void ReportEvent(string metric, Exception e = null)
        {
            // Builds a Traffic-category event named by the metric and attaches the exception,
            // which may be null, with onSWGServiceErrorAppear passed alongside it.
            eventReporter.ReportEvent(ReportingEvent.BuildEvent("Traffic", metric)
                                                 .WithException(e, "onSWGServiceErrorAppear", null));
        }

        public bool Initialize() {
			lock(syncRoot) {
				if(m_securityEngine == null) {
					Logger.Error("SWG: " + engineName + ": security engine wrapper is null");
					return false;
				}

				try {
					Logger.Info("SWG: " + engineName + " retrieving initParams");
					string initParams = GetInitParams();
					// Unlike the start and refresh parameters, the init parameters are written to
					// the log in full.
					Logger.Info("SWG: " + engineName + ": initParams: " + initParams);
					// The wrapper receives this ComOutput, and its status is read back through
					// WaitResultAsync on the next lines.
					ComOutput cancellationToken = new ComOutput();
					m_securityEngine.Init(initParams, cancellationToken);
					// Blocks the calling thread while syncRoot is held until the status arrives;
					// GetAwaiter().GetResult() rethrows any failure of the wait without wrapping
					// it, so the catch blocks below see the original exception.
					int result = cancellationToken.WaitResultAsync().GetAwaiter().GetResult();
					// A failing status is reported but not logged, and no exception is thrown, so
					// the caller sees only false. The status also becomes the HResult of the
					// reported COMException, so the report carries the raw code.
					if(!DorlaTor.Core.Extensions.COMHelper.SUCCEEDED(result)) {
						ReportEvent("traffic|swg|init_failed", new COMException($"SWG: {engineName} initialization failed with status {result}", result));
					}
					return DorlaTor.Core.Extensions.COMHelper.SUCCEEDED(result);
				} catch(COMException e) {
					Logger.Error($"SWG: {engineName}: initialization failed. ErrorCode: {e.ErrorCode}", e);
					ReportEvent("traffic|swg|init_failed", e);
				} catch(Exception e) {
					Logger.Error(e, "SWG: " + engineName + ": initialization failed. Unexpected exception: " + e.Message);
					ReportEvent("traffic|swg|init_failed", e);
				}

				return false;
			}
		}

        public bool Shutdown()
        {
            lock (syncRoot)
            {
                if (null == m_securityEngine)
                {
                    Logger.Error("SWG: " + engineName + ": security engine wrapper is null");
                    return false;
                }

                try
                {
                    ComOutput cancellationToken = new ComOutput();
                    // Finalize receives an empty argument, not a hook result; on failure Shutdown
                    // only logs and sends nothing to the event sink.
                    m_securityEngine.Finalize(string.Empty, cancellationToken);
                    int result = cancellationToken.WaitResultAsync().GetAwaiter().GetResult();
                    return DorlaTor.Core.Extensions.COMHelper.SUCCEEDED(result);
                }
                catch (COMException comException)
                {
                    Logger.Error($"SWG: {engineName}: module initialization failed. ErrorCode: {comException.ErrorCode}", comException);
                }
                catch (Exception exception)
                {
                    Logger.Error(exception, "SWG: " + engineName + ": finalize failed. Unexpected exception: " + exception.Message);
                }

                return false;
            }
        }

        public virtual bool Start(string clientId, string licenseKey, string policy)
        {
            lock (syncRoot)
            {
                if (null == m_securityEngine)
                {
                    Logger.Error("SWG: " + engineName + ": security engine wrapper is null");
                    return false;
                }

                // Rejects a null or empty policy before calling the wrapper; clientId and
                // licenseKey are not checked and reach GetStartParams unchanged.
                if (string.IsNullOrEmpty(policy))
                {
                    Logger.Error("SWG: " + engineName + ": policy is absent");
                    return false;
                }

                // The policy is logged in full, but for the built start parameters only a notice
                // is logged.
                Logger.Info("SWG: " + engineName + ": policy: " + policy);
                try
                {
                    Logger.Info("SWG: " + engineName + " retrieving startParams");
                    string startParams = GetStartParams(clientId, licenseKey, policy);
                    Logger.Info("SWG: " + engineName + ": startParams retrieved");

                    ComOutput cancellationToken = new ComOutput();
                    m_securityEngine.Start(startParams, cancellationToken);
                    int exitCode = cancellationToken.WaitResultAsync().GetAwaiter().GetResult();

                    if (!DorlaTor.Core.Extensions.COMHelper.SUCCEEDED(exitCode))
                    {
                        ReportEvent("traffic|swg|start_failed", new COMException($"SWG: {engineName} start failed with status {exitCode}", exitCode));
                    }
                    return DorlaTor.Core.Extensions.COMHelper.SUCCEEDED(exitCode);
                }
                catch (COMException comException)
                {
                    Logger.Error($"SWG: {engineName}: start failed. ErrorCode: {comException.ErrorCode}", comException);
                    ReportEvent("traffic|swg|start_failed", comException);
                }
                catch (Exception exception)
                {
                    Logger.Error(exception, "SWG: " + engineName + ": start failed. Unexpected exception: " + exception.Message);
                    ReportEvent("traffic|swg|start_failed", exception);
                }

                return false;
            }
        }
        public bool stop()
        {
            lock (syncRoot)
            {
                if (null == m_securityEngine)
                {
                    Logger.Error("SWG: " + engineName + ": security engine wrapper is null");
                    return false;
                }

                try
                {
                    ComOutput cancellationToken = new ComOutput();
                    // Like Shutdown, this passes an empty argument and only logs failures without
                    // reporting them.
                    m_securityEngine.stop(string.Empty, cancellationToken);
                    int result = cancellationToken.WaitResultAsync().GetAwaiter().GetResult();
                    return DorlaTor.Core.Extensions.COMHelper.SUCCEEDED(result);
                }
                catch (COMException comException)
                {
                    Logger.Error($"SWG: {engineName}: stop failed. ErrorCode: {comException.ErrorCode}", comException);
                }
                catch (Exception exception)
                {
                    Logger.Error(exception, "SWG: " + engineName + ": stop failed. Unexpected exception: " + exception.Message);
                }

                return false;
            }
        }

        public bool Refresh(string clientId, string licenseKey, string policy)
        {
            lock (syncRoot)
            {
                if (null == m_securityEngine)
                {
                    Logger.Error("SWG: " + engineName + ": security engine wrapper is null");
                    return false;
                }

                try
                {
                    Logger.Info("SWG: " + engineName + " retrieving refreshParams");
                    string refreshParams = GetRefreshParams(clientId, licenseKey, policy);
                    Logger.Info("SWG: " + engineName + ": refreshParams retrieved");
                    // This checks the built refresh parameters, not the policy argument, so an
                    // empty GetRefreshParams result returns false with an error log line and no
                    // report.
                    if (string.IsNullOrEmpty(refreshParams))
                    {
                        Logger.Error("SWG: " + engineName + ": policy is absent");
                        return false;
                    }

                    ComOutput cancellationToken = new ComOutput();
                    m_securityEngine.Refresh(refreshParams, cancellationToken);
                    int exitCode = cancellationToken.WaitResultAsync().GetAwaiter().GetResult();

                    if (!DorlaTor.Core.Extensions.COMHelper.SUCCEEDED(exitCode))
                    {
                        ReportEvent("traffic|swg|refresh_failed", new COMException($"SWG: {engineName}: refresh failed with status {exitCode}", exitCode));
                    }
                    return DorlaTor.Core.Extensions.COMHelper.SUCCEEDED(exitCode);
                }
                catch (COMException comException)
                {
                    Logger.Error($"SWG: {engineName}: refresh failed. ErrorCode: {comException.ErrorCode}", comException);
                    ReportEvent("traffic|swg|refresh_failed", comException);
                }
                catch (Exception exception)
                {
                    Logger.Error(exception, "SWG: " + engineName + ": refresh failed. Unexpected exception: " + exception.Message);
                    ReportEvent("traffic|swg|refresh_failed", exception);
                }

                return false;
            }
        }
    }
}
