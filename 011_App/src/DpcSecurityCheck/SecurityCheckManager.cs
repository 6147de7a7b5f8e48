/*
 * Runs a device policy check and reports its outcome. RunSecurityChecksAsync fetches a policy
 * bundle from the server, falling back to the previously loaded one, and RunDpcCheck serializes it
 * and hands it to dpcManager. Results come back asynchronously through OnDpcManagerEvent, which
 * updates the status and result under stateLock, signals checkCompleted and the dpcCompleted
 * handlers, uploads the result in the background and sends analytics. A run started by RunDpcCheck
 * is reported at once, while an automatic run is reported only after both its duration (from a
 * policy analytics event) and its success (from a result event) have arrived. Session lock and
 * unlock suspend and resume checking.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using DorlaTor.Core;
using DorlaTor.Core.EventReporter;
using DorlaTor.Core.InterProcCommunication;
using DorlaTor.Core.InterProcessCommunication;
using DorlaTor.Core.Ipc.Model;
using DorlaTor.Core.Osquery;
using DorlaTor.Core.Sdp;
using DorlaTor.Core.WebApiInterface;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NLog;
using DorlaTor.Core.EventReporters;
using Topshelf;
using Object = System.Object;

namespace DpcSecurityCheck
{
    public class SecurityCheckManager
    {
        /// <summary>
        /// Shared by all instances; every method logs through it.
        /// </summary>
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        private readonly IDpcInformerSvc dpcInformer;

        /// <summary>
        /// Subscribed to in the constructor, so all result, state and analytics events from the
        /// check engine arrive at OnDpcManagerEvent.
        /// </summary>
        private readonly DpcManager dpcManager;
        private readonly AnalyticsReporter analyticsReporter;
        private readonly DpcErrorReporter dpcErrorReporter;
        
        /// <summary>
        /// Supplies tenant, device and user ids to dpcManager, and the access token for fetching
        /// the bundle and uploading results.
        /// </summary>
        private ServiceContext serviceContext;
        private Session session;

        /// <summary>
        /// Guarded by stateLock. RunDpcCheck skips work while this is FAILED or DPC_FAILED, so the
        /// value persists from run to run until something sets it back.
        /// </summary>
        private SecurityCheckStatus securityCheckStatus;
        /// <summary>
        /// Guarded by stateLock. Replaced on each result event; null means no usable result has
        /// been parsed yet.
        /// </summary>
        private TotalDpcResult totalDpcResult;
        
        /// <summary>
        /// Kept from the last RunSecurityChecksAsync call and used by FetchDpcBundle and
        /// UploadDpcResultsAsync.
        /// </summary>
        private String tenantId;
        private String deviceId;
        
        /// <summary>
        /// Parsed from the embedded resource. It is an empty JObject if loading failed, in which
        /// case GetReadableType falls back to the raw rule id.
        /// </summary>
        private JObject readableTypes;
        /// <summary>
        /// Guarded by suspendLock, which is separate from stateLock, so suspend checks never
        /// contend with result handling.
        /// </summary>
        private bool suspendDpc;
        
        private object suspendLock;
        /// <summary>
        /// Guards securityCheckStatus, totalDpcResult, isDpcInitiatedByClient,
        /// suppressNextPolicyDuration and pendingDpcResult, so event threads and callers see them
        /// change together.
        /// </summary>
        private readonly Object stateLock;
        /// <summary>
        /// True between RunDpcCheck starting a run and the next result event, which reads it to
        /// decide between client-initiated and automatic reporting.
        /// </summary>
        private bool isDpcInitiatedByClient = false;
        /// <summary>
        /// Set by a client-initiated result so that the next policy analytics event's duration is
        /// discarded instead of being stored for an automatic report.
        /// </summary>
        private bool suppressNextPolicyDuration = false;
        
        /// <summary>
        /// Collects duration and success for an automatic run, whichever arrives first.
        /// </summary>
        private PendingDpcResult pendingDpcResult;

        /// <summary>
        /// The last successfully fetched bundle. LoadDpcBundleAsync falls back to it on fetch
        /// failure; HandleLogout and HandleUiExit clear it.
        /// </summary>
        protected DpcData dpcBundle;

        /// <summary>
        /// Modified only through the compare-exchange loops in AddDpcCompletedHandler and
        /// RemoveDpcCompletedHandler. Invoked with the run's success, or false when a run is
        /// skipped or fails to start.
        /// </summary>
        private EventHandler<bool> dpcCompleted;

        /// <summary>
        /// Created signaled, so WaitForCheckCompletionAsync returns at once before any run. It is
        /// reset when a run begins and set when the run ends, fails, or is skipped.
        /// </summary>
        private readonly ManualResetEventSlim checkCompleted;

        public SecurityCheckManager(
            ServiceHost serviceHost,
            IDpcInformerSvc dpcInformer,
            AnalyticsReporter analyticsReporter,
            DpcManager dpcManager,
            ServiceContext serviceContext,
            DpcErrorReporter dpcErrorReporter)
        {
            suspendLock = new Object();
            stateLock = new Object();
            checkCompleted = new ManualResetEventSlim(true);
            
            this.dpcInformer = dpcInformer;
            this.analyticsReporter = analyticsReporter;
            
            this.dpcManager = dpcManager;
            this.dpcManager.AddDpcEventHandler(OnDpcManagerEvent);
            
            this.serviceContext = serviceContext;
            this.dpcErrorReporter = dpcErrorReporter;

            try
            {
                // If the resource is missing or the JSON is invalid, construction still succeeds
                // with an empty type table.
                var embeddedResourceData = LoadReadableTypesResource();
                readableTypes = JObject.Parse(embeddedResourceData);
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Error loading readable types resource");
                readableTypes = new JObject();
            }
        }
        
        /// <summary>
        /// Resets the completion event first, so waiters block until one of the exits below, or the
        /// later result event, sets it. The ids are stored before any await so the fetch and a
        /// later upload use them.
        /// </summary>
        public async Task RunSecurityChecksAsync(Session session, string tenantId, string deviceId)
        {
            checkCompleted.Reset();
            this.session = session;
            this.tenantId = tenantId;
            this.deviceId = deviceId;

            logger.Info("[SecurityCheck] RunSecurityChecks - initialize dpcManager");
            // Initialized with the ids from serviceContext, not the tenantId and deviceId
            // arguments, which are used only for the fetch and the upload.
            await dpcManager.InitializeAsync(serviceContext.TenantId, serviceContext.DeviceId, serviceContext.UserSid);

            var securityCheckStarted = await LoadDpcBundleAsync();

            if (!securityCheckStarted)
            {
                SetCheckStatus(SecurityCheckStatus.FAILED);
                checkCompleted.Set();
                return;
            }

            // Checked after the bundle is loaded, so a suspended device still refreshes its cached
            // bundle but runs no check; ResumeDpc can then run it.
            if (IsDpcSuspended())
            {
                SetCheckStatus(SecurityCheckStatus.SUSPENDED);
                checkCompleted.Set();
                logger.Info("Skipping check because SecurityCheck is suspended");
                return;
            }

            // Null sender and args because RunDpcCheck has an elapsed-event signature; it ignores
            // both.
            RunDpcCheck(null, null);
        }

        /// <summary>
        /// Returns true when a bundle is available, either freshly fetched or cached from an
        /// earlier call, and false only when the fetch fails with nothing cached. A failed token
        /// refresh is logged and the fetch is still tried.
        /// </summary>
        private async Task<bool> LoadDpcBundleAsync()
        {
            analyticsReporter.Report(ReportingEventV2.BuildGetDPCPolicyStartEvent(DateTime.UtcNow));
            
            try
            {
                serviceContext.CheckAndRefreshTokensIfExpired();
            }
            catch (Exception ex)
            {
                logger.Warn(ex, "DPC failed to refresh token. Yet trying to GET dpc policy from server");
            }

            try
            {  
                var bundle = FetchDpcBundle();

                if (bundle != null)
                {
                    dpcBundle = bundle;
                    analyticsReporter.Report(ReportingEventV2.BuildGetDPCPolicyEndEvent(DateTime.UtcNow));
                    return true;
                }

                // A null bundle is turned into an exception so it takes the same reporting and
                // cached-bundle fallback path as a network failure.
                throw new Exception("DPC bundle is null");
            }
            catch (Exception ex)
            {
                // The failure is reported with the current status name, or an empty string when
                // the status is STATUS_READY (see GetFailureStatusText).
                dpcErrorReporter?.ReportFetchFailure(GetFailureStatusText());
                if (dpcBundle != null)
                {
                    logger.Warn(ex, "Failed to get DPC bundle from server, using cached bundle. Exception: " + ex.Message);
                    return true;
                }

                logger.Error(ex, "Failed to get DPC bundle from server, and no cached bundle available. Exception: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Overridable. Sends the current bundle as JSON without changing the check status, unlike
        /// StartDpcProcessingAsync.
        /// </summary>
        public virtual async Task<bool> SendDpcBundleAsync()
        {
            logger.Trace("Processing dpc bundle...");

            return await dpcManager.StartProcessingAsync(JsonConvert.SerializeObject(dpcBundle));
        }

        /// <summary>
        /// Returns true when processing started or when there was no bundle to send; in the
        /// no-bundle case the status becomes STATUS_READY. A false return from the engine or an
        /// exception yields DPC_FAILED and false. The final outcome arrives later as a DpcResult
        /// event.
        /// </summary>
        private async Task<bool> StartDpcProcessingAsync()
        {
            if (dpcBundle == null)
            {
                SetCheckStatus(SecurityCheckStatus.STATUS_READY);
                return true;
            }

            try
            {
                var startSuccess = await dpcManager.StartProcessingAsync(JsonConvert.SerializeObject(dpcBundle));

                if (!startSuccess)
                {
                    logger.Error("Failed to start DPC processing");
                    SetCheckStatus(SecurityCheckStatus.DPC_FAILED);
                    return false;
                }

                logger.Trace("Starting DPC processing...");
                SetCheckStatus(SecurityCheckStatus.STARTED);

                logger.Trace("DLL processing started, waiting for events...");
                return true;
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Error starting DLL processing");
                SetCheckStatus(SecurityCheckStatus.DPC_FAILED);
                return false;
            }
        }

        /// <summary>
        /// async void because it is an event handler; an exception thrown here is not observed by
        /// the caller, so the COMException from ProcessAnalyticsEvent on empty data is caught here.
        /// </summary>
        private async void OnDpcManagerEvent(Object sender, DpcEventArgs e)
        {
            var evtType = e.GetEventType();

            switch(evtType)
            {
                case DpcEventType.DpcResult:
                    // Only the DpcResult branch changes state. Status and full result are parsed
                    // from the same JSON, and all flags are read and updated in one lock so a
                    // concurrent RunDpcCheck or policy event cannot interleave.
                    logger.Trace("Received DPC_RESULT event with data: " + e.GetData());

                    TotalDpcResult localDpcData;
                    bool checkSucceeded;
                    bool initiatedByClient;
                    
                    lock (stateLock)
                    {
                        securityCheckStatus = ParseStatus(e.GetData());
                        totalDpcResult = ParseTotalResult(e.GetData());
                        localDpcData = totalDpcResult;
                        checkSucceeded = (securityCheckStatus == SecurityCheckStatus.SUCCEEDED);
                        initiatedByClient = isDpcInitiatedByClient;
                        // Cleared here so that any later result without a new RunDpcCheck counts
                        // as automatic.
                        isDpcInitiatedByClient = false;

                        if (initiatedByClient)
                        {
                            pendingDpcResult = null;
                            // The client path reports right away, so any automatic pairing in
                            // progress is dropped, and the policy event for this run must not seed
                            // a new one.
                            suppressNextPolicyDuration = true;
                        }
                        else
                        {
                            if (pendingDpcResult == null)
                            {
                                pendingDpcResult = new PendingDpcResult();
                            }
                            
                            // Automatic path: store only the success half. The duration comes from
                            // ProcessPolicyAnalyticsEvent, and whichever of the two arrives second
                            // triggers the report.
                            pendingDpcResult.Succeeded = checkSucceeded;
                        }
                    }
                    
                    logger.Trace($"DPC processing completed with success={checkSucceeded}");
                    // Handlers and the wait event are signaled outside the lock with the
                    // snapshotted values, so a handler that calls back into this class cannot
                    // deadlock on stateLock.
                    dpcCompleted?.Invoke(this, checkSucceeded);
                    checkCompleted.Set();
                    
                    if (localDpcData == null && analyticsReporter != null)
                    {
                        analyticsReporter.Report(ReportingEvent.BuilDPCFailureEvent("invalidResultData"));
                    }

                    if (localDpcData != null)
                    {
                        logger.Trace("DPC result is not null, uploading results to server in background");
                        // Fire-and-forget: the result event is not held up by the network.
                        // UploadDpcResultsAsync catches its own errors and re-reads the stored
                        // result itself.
                        _ = UploadDpcResultsAsync();
                    }

                    if (initiatedByClient)
                    {
                        ReportClientInitiatedResult(checkSucceeded);
                    }
                    else
                    {
                        // Example: a policy event with 2300 ms left pending at {2300, null}; this
                        // result, if compliant, makes it {2300, true}, and TryReportAutomaticCheck
                        // reports start at now minus 2300 ms and end at now.
                        TryReportAutomaticCheck();
                    }
                    
                    break;
                    
                case DpcEventType.DpcStateChanged:
                    logger.Trace("Received DPC_STATE_CHANGED event with data: " + e.GetData());
                    break;
                    
                case DpcEventType.DpcAnalytics:
                    logger.Trace("Received DPC_ANALYTICS event with data: " + e.GetData());
                    try
                    {
                        // Empty data makes this throw; the catch keeps that from escaping the
                        // async void handler.
                        ProcessAnalyticsEvent(e.GetData());
                    }
                    catch (Exception ex)
                    {
                        logger.Error(ex, "Error handling DPC analytics event");
                    }
                    break;
                    
                default:
                    logger.Warn($"[Dpc] Received unknown event type: {e.GetEventType()}");
                    
                    if (analyticsReporter != null)
                    {
                        analyticsReporter.Report(ReportingEvent.BuilDPCFailureEvent("unhandledEvent"));
                    }
                    
                    break;
            }
        }

        /// <summary>
        /// Resets the status to STATUS_READY so RunDpcCheck will not skip the next run.
        /// checkCompleted is reset while the engine stops, so waiters wake only after the stop
        /// attempt, and handlers then get false with a null sender.
        /// </summary>
        public async void NotifyFailedToStart()
        {
            SetCheckStatus(SecurityCheckStatus.STATUS_READY);
            checkCompleted.Reset();

            try
            {
                await dpcManager.StopAsync();
                logger.Trace("DPC processing stopped due to failed start notification");
            }
            catch (Exception ex)
            {
                logger.Warn(ex, "Error stopping DPC processing in NotifyFailedToStart");
            }

            checkCompleted.Set();
            dpcCompleted?.Invoke(null, false);
        }

        /// <summary>
        /// Reports only when the pending record has both halves. The record is taken and cleared
        /// inside the lock, so two threads completing the pair at the same moment produce one
        /// report; the report itself runs outside the lock.
        /// </summary>
        private void TryReportAutomaticCheck()
        {
            long durationMillis;
            bool successValue;

            lock (stateLock)
            {
                if (pendingDpcResult == null || !pendingDpcResult.HasBothValues())
                {
                    return;
                }

                durationMillis = pendingDpcResult.DurationMs.Value;
                successValue = pendingDpcResult.Succeeded.Value;
                pendingDpcResult = null;
            }
            
            ReportAutomaticCheck(durationMillis, successValue);
        }

        /// <summary>
        /// Example: DPC_FAILED yields "DPC_FAILED", while STATUS_READY yields an empty string.
        /// </summary>
        private string GetFailureStatusText()
        {
            SecurityCheckStatus status = GetCheckStatus();
            
            return status != SecurityCheckStatus.STATUS_READY ? status.ToString() : string.Empty;
        }

        /// <summary>
        /// A success here sends only the end event, because RunDpcCheck already sent the start
        /// event when it launched the run.
        /// </summary>
        private void ReportClientInitiatedResult(bool wasSuccessful)
        {
            if (wasSuccessful)
            {
                analyticsReporter.Report(ReportingEventV2.BuildExecuteDPCPolicyEndEvent(DateTime.UtcNow));
            }
            else
            {
                dpcErrorReporter?.ReportNonCompliance(DpcError.NONE, "NON_COMPLIANT", DateTime.UtcNow);
            }
        }

        /// <summary>
        /// The start event is back-dated by the measured duration. Example: durationMillis 1500
        /// gives a start 1.5 s before the end timestamp, which is the same instant used for the end
        /// or non-compliance report.
        /// </summary>
        private void ReportAutomaticCheck(long durationMillis, bool wasSuccessful)
        {
            var currentUtcTime = DateTime.UtcNow;
            var calculatedStartTime = currentUtcTime.AddMilliseconds(-durationMillis);
            
            logger.Trace($"Automatic DPC check detected, reporting with calculated START time (duration: {durationMillis}ms)");
            analyticsReporter.Report(ReportingEventV2.BuildExecuteDPCPolicyStartEvent(calculatedStartTime));

            if (wasSuccessful)
            {
                analyticsReporter.Report(ReportingEventV2.BuildExecuteDPCPolicyEndEvent(currentUtcTime));
            }
            else
            {
                dpcErrorReporter?.ReportNonCompliance(DpcError.MISMATCH, "NON_COMPLIANT", currentUtcTime);
            }
        }

        /// <summary>
        /// Records the engine's total execution time as the duration half of an automatic run,
        /// sends an osquery metric, and then tries to complete the pending pair. A null parse
        /// result is reported as invalidPolicyJSON, and any other error is only logged.
        /// </summary>
        private void ProcessPolicyAnalyticsEvent(string jsonData)
        {
            try
            {
                var policyEvent = JsonConvert.DeserializeObject<CommandResults.CommandResult>(jsonData);
                
                if (policyEvent == null)
                {
                    if (analyticsReporter != null)
                    {
                        analyticsReporter.Report(ReportingEvent.BuilDPCFailureEvent("invalidPolicyJSON"));
                    }
                    logger.Warn("Failed to parse DPC policy analytics event");
                    return;
                }

                lock (stateLock)
                {
                    // The suppression is consumed by exactly one policy event: the one following a
                    // client-initiated result.
                    if (suppressNextPolicyDuration)
                    {
                        suppressNextPolicyDuration = false;
                    }
                    else
                    {
                        if (pendingDpcResult == null)
                        {
                            pendingDpcResult = new PendingDpcResult();
                        }
                        pendingDpcResult.DurationMs = (long)policyEvent.TotalExecutionTime;
                    }
                }
                
                analyticsReporter.Report(ReportingEvent.BuildMetricDcpOsquery(
                    policyEvent.TotalExecutionTime,
                    policyEvent.Status,
                    policyEvent.Output));

                TryReportAutomaticCheck();
            }
            catch (Exception e)
            {
                logger.Error(e, "Error processing DPC policy analytics event");
            }
        }

        /// <summary>
        /// Returns the embedded JSON text or throws; the constructor catches this and uses an empty
        /// table.
        /// </summary>
        private string LoadReadableTypesResource()
        {
            string resourceName = "DorlaTor.Service.devices.json";

            try
            {
                using (var stream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName))
                {
                    if (stream == null)
                    {
                        logger.Error("Resource not found: " + resourceName);
                        throw new FileNotFoundException("Resource not found: " + resourceName);
                    }

                    using (var reader = new StreamReader(stream))
                    {
                        return reader.ReadToEnd();
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Error decoding resource at " + resourceName);
                throw;
            }
        }

        /// <summary>
        /// Looks up dpc.form.ruleTypes[type].label in the resource JSON. A missing label returns
        /// the id unchanged. A missing dpc or form level makes indexing a null token throw, which
        /// the catch also turns into the id, as it does with the empty fallback table.
        /// </summary>
        private string GetReadableType(string type)
        {
            try
            {
                if (readableTypes == null)
                {
                    return type;
                }

                var ruleTypes = readableTypes["dpc"]["form"]["ruleTypes"];
                return ruleTypes[type]?["label"]?.ToString() ?? type;
            }
            catch (Exception e)
            {
                logger.Error(e, "An unexpected error occurred while processing type '" + type + "'.");
                return type;
            }
        }
        
        /// <summary>
        /// Sends one analytics event per query result with the readable rule label and the results
        /// joined by ", ", for example ["a","b"] gives "a, b". A null Results list makes
        /// string.Join throw, which is caught and logged.
        /// </summary>
        private void ProcessQueryAnalyticsEvent(string jsonData)
        {
            try
            {
                var queryEvent = JsonConvert.DeserializeObject<DpcQueryEvent>(jsonData);

                if (queryEvent == null)
                {
                    analyticsReporter.Report(ReportingEvent.BuilDPCFailureEvent("invalidResultJson"));
                    logger.Warn("Failed to parse DPC query analytics event");
                    return;
                }

                var type = GetReadableType(queryEvent.RuleId);

                analyticsReporter.Report(ReportingEvent.BuildDpcOsquery(
                    type,
                    queryEvent.SearchCategory,
                    queryEvent.IsSuccess,
                    string.Join(", ", queryEvent.Results),
                    queryEvent.ErrorCode));
            }
            catch (Exception e)
            {
                logger.Error(e, "Error processing DPC query analytics event");
            }
        }

        /// <summary>
        /// Dispatches on the case-insensitive EventType of the payload: "policy" or "query". A
        /// payload that deserializes to null reaches the default branch. A missing EventType throws
        /// on ToLowerInvariant and is reported as invalidResultJson.
        /// </summary>
        private void ProcessAnalyticsEvent(String eventData)
        {
            if (string.IsNullOrWhiteSpace(eventData))
            {
                logger.Warn("Received empty DPC analytics event data");
                if (analyticsReporter != null)
                {
                    analyticsReporter.Report(ReportingEvent.BuilDPCFailureEvent("invalidResultData"));
                }
                throw new System.Runtime.InteropServices.COMException("Data is NULL or empty", ErrorCodes.DataNullOrEmpty());
            }
        
            try
            {
                var baseEvent = JsonConvert.DeserializeObject<CommandResultBase>(eventData);

                switch (baseEvent?.EventType.ToLowerInvariant())
                {
                    case "policy":
                        ProcessPolicyAnalyticsEvent(eventData);
                        break;
                    case "query":
                        ProcessQueryAnalyticsEvent(eventData);
                        break;
                    default:
                        analyticsReporter.Report(ReportingEvent.BuilDPCFailureEvent("missingEventData"));
                        logger.Warn("Unknown DPC analytics event type: " + baseEvent?.EventType);
                        break;
                }
            }
            catch (Exception e)
            {
                analyticsReporter.Report(ReportingEvent.BuilDPCFailureEvent("invalidResultJson"));
                logger.Error(e, "Error processing DPC analytics event data");
            }
        }

        /// <summary>
        /// Null maps straight to FAILED; everything else goes through ExtractStatus.
        /// </summary>
        private SecurityCheckStatus ParseStatus(String result)
        {
            if (result == null)
            {
                return SecurityCheckStatus.FAILED;
            }

            return ExtractStatus(result);
        }

        /// <summary>
        /// Returns a result only when the JSON parses and has non-null Data. Parsed JSON without
        /// Data, or a JSON null, gives null, which the caller reports as invalidResultData.
        /// </summary>
        private TotalDpcResult ParseTotalResult(String result)
        {
            if (result == null)
            {
                return null;
            }
            
            try
            {
                String dpcJsonResult = result.ToString();
                if (string.IsNullOrWhiteSpace(dpcJsonResult))
                {
                    return null;
                }
                
                TotalDpcResult dpcResult = JsonConvert.DeserializeObject<TotalDpcResult>(dpcJsonResult);
                if (dpcResult != null && dpcResult.Data != null)
                {
                    logger.Trace("Successfully parsed complete DpcDataResult from DLL");
                    return dpcResult;
                }
            }
            catch (Exception e)
            {
                logger.Error(e, "Error converting DLL result to DpcDataResult");
                
                // Fallback for JSON that fails to parse. ExtractStatus reads the same text, so it
                // usually returns FAILED and compliant ends up false. The empty Data keeps the
                // result non-null, so an upload is still attempted.
                var resultStatus = ExtractStatus(result);
                return new TotalDpcResult
                {
                    compliant = resultStatus == SecurityCheckStatus.SUCCEEDED,
                    failureReason = new List<string> { "Error parsing detailed results" },
                    Data = new DpcDataResult()
                };
            }

            return null;
        }

        /// <summary>
        /// Maps the compliant flag to SUCCEEDED or DPC_FAILED. Empty text, a JSON null, or
        /// unparseable text all map to FAILED, so the caller never sees an exception.
        /// </summary>
        private SecurityCheckStatus ExtractStatus(String result)
        {
            if (string.IsNullOrEmpty(result))
            {
                logger.Error("DLL result is null or empty");
                return SecurityCheckStatus.FAILED;
            }
            
            try
            {
                if (string.IsNullOrWhiteSpace(result))
                {
                    logger.Error("DLL result is empty or whitespace");
                    return SecurityCheckStatus.FAILED;
                }

                TotalDpcResult dpcResult = JsonConvert.DeserializeObject<TotalDpcResult>(result);
                
                if (dpcResult != null)
                {
                    logger.Trace($"dpcResult.compliant = {dpcResult.compliant}");
                    return dpcResult.compliant ? SecurityCheckStatus.SUCCEEDED : SecurityCheckStatus.DPC_FAILED;
                }
            }
            catch (JsonException jsonEx)
            {
                logger.Error(jsonEx, "Failed to parse DLL result as JSON, returning error status");
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Error extracting success from DLL result");
            }
            
            return SecurityCheckStatus.FAILED;
        }

        /// <summary>
        /// Both fields are copied under one lock so status and result agree. For the three
        /// failure-like states the joined reasons take priority, for example ["a","b"] becomes "a;
        /// b"; other states print the status name.
        /// </summary>
        public string GetSecurityCheckSummary()
        {
            SecurityCheckStatus status;
            TotalDpcResult result;

            lock (stateLock)
            {
                status = securityCheckStatus;
                result = totalDpcResult;
            }

            if (result == null)
            {
                return "Security check - result is empty";
            }

            var failureReasons = result.failureReason;
            var reasons = failureReasons == null || !failureReasons.Any() ? "" : string.Join("; ", failureReasons);

            switch (status)
            {
                case SecurityCheckStatus.FAILED:
                    return !string.IsNullOrEmpty(reasons) ? reasons : "Security check failed";
                case SecurityCheckStatus.STATUS_READY:
                    return !string.IsNullOrEmpty(reasons) ? reasons : "Security check could not be started";
                case SecurityCheckStatus.DPC_FAILED:
                    return !string.IsNullOrEmpty(reasons) ? reasons : "Security check DPC failed";
                default:
                    return $"Security check {GetCheckStatus()}";
            }
        }

        /// <summary>
        /// Overridable. The fetch retries up to three times with exponential backoff at ratio 2.
        /// The token is null when there is no SDP session and is passed through as is. The local
        /// variable shadows the dpcBundle field.
        /// </summary>
        protected virtual DpcData FetchDpcBundle()
        {
            var accessToken = serviceContext.SdpSession?.AccessToken;
            var requestOptions = new RequestOptions { UseExponentialBackoff = true, NumRetries = 3, BackoffRatio = 2 };
            var dpcBundle = WebApi.NewSmbWebApiClient(null).GetDpcBundle(accessToken, tenantId, deviceId,
                requestOptions);
            return dpcBundle.Data;
        }

        /// <summary>
        /// Lock-free add: if another thread changes dpcCompleted between the read and the exchange,
        /// CompareExchange returns the newer value, which differs from previous, so the combine is
        /// retried on it.
        /// </summary>
        public void AddDpcCompletedHandler(EventHandler<bool> handler) {
            EventHandler<bool> current = dpcCompleted;
            EventHandler<bool> previous;
            do {
                previous = current;
                EventHandler<bool> combined = (EventHandler<bool>)Delegate.Combine(previous, handler);
                current = Interlocked.CompareExchange(ref dpcCompleted, combined, previous);
            } while (current != previous);
        }

        /// <summary>
        /// Same retry scheme as the add. Removing a handler that is not subscribed leaves the
        /// delegate unchanged and the exchange succeeds on the first pass.
        /// </summary>
        public void RemoveDpcCompletedHandler(EventHandler<bool> handler) {
            EventHandler<bool> current = dpcCompleted;
            EventHandler<bool> previous;
            do {
                previous = current;
                EventHandler<bool> remaining = (EventHandler<bool>)Delegate.Remove(previous, handler);
                current = Interlocked.CompareExchange(ref dpcCompleted, remaining, previous);
            } while (current != previous);
        }

        /// <summary>
        /// Does nothing when dpcManager is null; errors raised by the call are logged.
        /// </summary>
        public void StopDpcProcessing()
        {
            if (dpcManager == null)
            {
                logger.Trace("Cannot stop DPC - manager is null");
                return;
            }
                
            try 
            {
                dpcManager.StopAsync();
                logger.Trace("DPC processing stopped");
            }
            catch (Exception e)
            {
                logger.Warn(e, "Error stopping DPC processing");
            }
        }

        public void MarkDpcCheckPerformed()
        {
            dpcInformer.SetDpcCheckPerformedForUser(true);
        }

        /// <summary>
        /// Resetting a failed status to STATUS_READY lets the next session's RunDpcCheck run
        /// instead of skipping. The bundle is always cleared, so the next LoadDpcBundleAsync has no
        /// cached fallback.
        /// </summary>
        public void HandleLogout()
        {
            try {
            
                if (GetCheckStatus() == SecurityCheckStatus.FAILED || GetCheckStatus() == SecurityCheckStatus.DPC_FAILED || GetCheckStatus() == SecurityCheckStatus.FAILED_ON_UI_SECURITY_CHECK)
                {
                    SetCheckStatus(SecurityCheckStatus.STATUS_READY);
                    StopDpcProcessing();
                }
                
                dpcBundle = null;

                logger.Trace("SecurityCheck logout completed");
                
            } catch (Exception e) {
                logger.Warn(e, "Error stopping DPC processing on logout");
            }
        }

        /// <summary>
        /// Unlike HandleLogout, this stops processing whatever the status is.
        /// </summary>
        public void HandleUiExit()
        {
            try
            {
                StopDpcProcessing();
                dpcBundle = null;

                logger.Trace("SecurityCheck UI exit completed");
            }
            catch (Exception e)
            {
                logger.Warn(e, "Error during SecurityCheck UI exit");
            }
        }

        /// <summary>
        /// Reason codes other than lock and unlock are ignored.
        /// </summary>
        public void HandleSessionChange(SessionChangeReasonCode reasonCode)
        {
            switch (reasonCode)
            {
                case SessionChangeReasonCode.SessionLock:
                    logger.Info("Suspending security check on Session Lock");
                    SuspendDpc();
                    break;
                case SessionChangeReasonCode.SessionUnlock:
                    logger.Info("Resuming security check on Session Unlock");
                    ResumeDpc();
                    break;
            }
        }

        private void RunDpcCheckOnResume()
        {
            RunDpcCheck(null, null);
        }

        /// <summary>
        /// The flag is set before stopping, so a RunSecurityChecksAsync that checks it afterwards
        /// skips the run.
        /// </summary>
        private void SuspendDpc()
        {
            SetDpcSuspended(true);
            StopDpcProcessing();
        }

        private void SetDpcSuspended(bool suspended)
        {
            lock (suspendLock)
            {
                suspendDpc = suspended;
            }
        }

        private bool IsDpcSuspended()
        {
            lock (suspendLock)
            {
                return suspendDpc;
            }
        }

        /// <summary>
        /// Resumes only when a suspend is in effect; the flag test and clear happen in one lock so
        /// two unlocks cannot both resume. checkCompleted is reset before deciding, so each exit
        /// below must set it again.
        /// </summary>
        private void ResumeDpc()
        {
            lock (suspendLock)
            {
                if (!suspendDpc)
                {
                    logger.Info("Dpc checks will not resume, because SecurityCheck was not previously suspended");
                    return;
                }

                suspendDpc = false;
            }

            checkCompleted.Reset();

            logger.Info("Resuming dpc checks, setting suspend to false");

            // STATUS_READY and FAILED_ON_UI_SECURITY_CHECK mean no check should run, so waiters
            // are released without one.
            if (GetCheckStatus() == SecurityCheckStatus.STATUS_READY || GetCheckStatus() == SecurityCheckStatus.FAILED_ON_UI_SECURITY_CHECK)
            {
                checkCompleted.Set();
                logger.Info($"Setting wait-event without performing check, because security check status is: {GetCheckStatus()}");
                return;
            }

            if (dpcBundle == null)
            {
                logger.Info("Setting wait-event without performing check, because bundle is empty");
                SetCheckStatus(SecurityCheckStatus.STATUS_READY);
                checkCompleted.Set();
                return;
            }

            // Runs on the thread pool, so the session-change caller is not held by the check
            // start.
            Task.Run(RunDpcCheckOnResume);
        }

        /// <summary>
        /// Moves the blocking wait onto the thread pool so the caller can await it. A cancelled
        /// token makes Wait throw OperationCanceledException, which faults the returned task.
        /// </summary>
        public async Task WaitForCheckCompletionAsync(CancellationToken cancellationToken = default(CancellationToken)) {
                
            await Task.Run(() => {
                checkCompleted.Wait(cancellationToken);
            });
        }
        
        public SecurityCheckStatus GetCheckStatus() {  
            lock (stateLock) {
                return securityCheckStatus;
            }
        }
        
        public void SetCheckStatus(SecurityCheckStatus status) {
            lock (stateLock) {
                securityCheckStatus = status;
            }
        }
        
        public TotalDpcResult GetTotalResult() {
            lock (stateLock) {
                return totalDpcResult;
            }
        }
        
        public void SetTotalResult(TotalDpcResult result) {
            lock (stateLock) {
                totalDpcResult = result;
            }
        }

        /// <summary>
        /// Entry point for each run. It is skipped while the last status is FAILED or DPC_FAILED;
        /// in that case handlers get false and waiters are released. Otherwise the client flag is
        /// set and the pending state reset before the engine starts, so the result event is
        /// reported as client-initiated.
        /// </summary>
        private async void RunDpcCheck(Object sender, ElapsedEventArgs args)
        {
            var status = GetCheckStatus();
            if (status == SecurityCheckStatus.FAILED || status == SecurityCheckStatus.DPC_FAILED)
            {
                logger.Info($"Skipping security check execution because previous check failed, Status: {GetCheckStatus()}");
                checkCompleted.Set();
                dpcCompleted?.Invoke(null, false);
                return;
            }
            
            checkCompleted.Reset();
            
            lock (stateLock)
            {
                isDpcInitiatedByClient = true;
                pendingDpcResult = null;
                suppressNextPolicyDuration = false;
            }
            
            if (await StartDpcProcessingAsync())
            {
                logger.Trace("DPC processing started, waiting for completion...");
                
                analyticsReporter.Report(ReportingEventV2.BuildExecuteDPCPolicyStartEvent(DateTime.UtcNow));
            }
            else
            {
                // On a start failure the client flag is cleared so a stray later result counts as
                // automatic. The engine is stopped, the status becomes DPC_FAILED, and waiters and
                // handlers are told the run failed.
                lock (stateLock)
                {
                    isDpcInitiatedByClient = false;
                }
                
                logger.Error("Failed to start DPC processing after retries");
                
                try
                {
                    await dpcManager.StopAsync();
                    logger.Trace("DPC processing stopped after failure");
                }
                catch (Exception e)
                {
                    logger.Warn(e, "Error stopping DPC processing after failure (expected if not started)");
                }

                analyticsReporter.Report(ReportingEvent.BuildEvent("Dpc", "dpc|device_dpc_failed").WithError(string.Empty, "Failed to start DPC processing"));
                SetCheckStatus(SecurityCheckStatus.DPC_FAILED);
                checkCompleted.Set();
                dpcCompleted?.Invoke(null, false);
            }
        }

        /// <summary>
        /// Overridable. Copies the ids and result data before going to the background, so a later
        /// run that changes the fields does not affect this upload. Missing ids, data or token end
        /// the upload with a log entry, and upload errors are logged and never rethrown.
        /// </summary>
        protected virtual async Task UploadDpcResultsAsync()
        {
            logger.Trace("Starting DPC check results upload process");
            
            var tenantId = this.tenantId;
            var deviceId = this.deviceId;
            var totalResult = GetTotalResult()?.Data;
            
            if (string.IsNullOrEmpty(tenantId))
            {
                logger.Error("Cannot upload DPC results: tenantId is null or empty");
                return;
            }

            if (string.IsNullOrEmpty(deviceId))
            {
                logger.Error("Cannot upload DPC results: deviceId is null or empty");
                return;
            }

            if (totalResult == null)
            {
                logger.Error("Cannot upload DPC results: totalResult.Data is null");
                return;
            }

            logger.Trace($"Uploading DPC results for tenantId: {tenantId}, deviceId: {deviceId}");

            await Task.Run(() =>
            {
                try
                {
                    // A refresh failure is only logged; the upload still goes ahead with whatever
                    // token the session holds.
                    serviceContext.CheckAndRefreshTokensIfExpired();
                }
                catch (Exception ex)
                {
                    logger.Warn(ex, "DPC failed to refresh token. Yet trying to upload DPC check result to server");
                }
                
                try
                {
                    var accessToken = serviceContext.SdpSession?.AccessToken;
                    if (string.IsNullOrEmpty(accessToken))
                    {
                        logger.Error("Cannot upload DPC results: accessToken is null or empty");
                        return;
                    }

                    WebApi.NewSmbWebApiClient(null)
                          .UploadDpcCheckResults(accessToken, tenantId, deviceId, totalResult);
                    
                    logger.Info("DPC check results successfully uploaded to server");
                }
                catch (Exception ex)
                {
                    logger.Error(ex, "Error uploading DPC results to server");
                }
            });
        }

        /// <summary>
        /// Nullable fields tell "not yet received" apart from a real 0 ms or false, so
        /// TryReportAutomaticCheck waits until both are set.
        /// </summary>
        private class PendingDpcResult
        {
            public long? DurationMs;
            public bool? Succeeded;

            public bool HasBothValues()
            {
                return DurationMs.HasValue && Succeeded.HasValue;
            }
        }
    }
}
