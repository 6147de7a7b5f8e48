/*
 * Turns the agent's generic ReportingEvent records into typed protobuf messages, sends them
 * through the injected gRPC publisher, and returns a text summary of each send. CanSend says
 * whether a send may go now or how long to wait. PostEvent passes through GenerateEvent's
 * connectivity check and a lock into DispatchEvent, where the event name picks one builder. Most
 * builders attach the shared AgentCommonAttributes and format the reply with BuildSendResult.
 * Names without a dedicated message fall back to BiGeneralEvent, which can be validated and
 * converted against an embedded JSON schema. Shared state has its own locks: public IP, network
 * name, VPN state, user profile, a send-suspension counter and a transport-failure backoff window.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using AgentEvents.Publishing;
using Com.EVBEZO.Yarkon.Agent.Common;
using Com.EVBEZO.Yarkon.Agent.Events;
using Com.EVBEZO.Yarkon.Agent.Events.Security.Events;
using Com.EVBEZO.Yarkon.Agent.Health;
using Com.EVBEZO.Yarkon.Common;
using EventReporting;
using Google.Protobuf;
using Google.Protobuf.Reflection;
using Google.Protobuf.WellKnownTypes;
using Grpc.Core;
using IpRouting;
using Networking;
using Newtonsoft.Json;
using NJsonSchema;
using NJsonSchema.Validation;
using OperationResults;
using DorlaTor.Core;
using DorlaTor.Core.EventReporter;
using DorlaTor.Core.Ipc.Model;
using DorlaTor.Core.Misc;
using DorlaTor.Core.Vpn;
using DorlaTor.Core.WebApiInterface;
using StatusCode = Grpc.Core.StatusCode;
using DeviceType = Com.EVBEZO.Yarkon.Agent.Common.DeviceType;

namespace DorlaTor.Agent.Analytics
{
    /// <summary>
    /// The publisher is required at construction and kept for the reporter's whole life. Its
    /// connectivity callback is attached in the constructor and removed in Dispose. An instance is
    /// used from several threads, and each mutable value has its own lock, so a reader of one value
    /// never waits on a writer of another.
    /// </summary>
    public class YarkonEventReporter : EventReporterBase
    {
        /// <summary>
        /// Name handed to the base reporter. PostEvent also compares it with SnowplowReporterName
        /// to choose between the HTTP path and the gRPC path.
        /// </summary>
        private const string ReporterName = "analytics";
        private const string SnowplowReporterName = "snowplow";
        /// <summary>
        /// Short retry that CanSend reports while ReconnectYarkonChannel holds the unreachable
        /// flag, so parked sends resume soon after the flush ends.
        /// </summary>
        private const int ReloadRetryIntervalMs = 100;
        /// <summary>
        /// Retry reported while the publisher has no connection. It is also the cap on any
        /// remaining-backoff wait that CanSend reports.
        /// </summary>
        private const int ConnectivityRetryIntervalMs = 60000;
        /// <summary>
        /// Bounds of the transport-failure backoff. The first failure parks sends for BackoffMinMs,
        /// and the doubled delay never exceeds BackoffMaxMs.
        /// </summary>
        private const int BackoffMinMs = 1000;
        private const int BackoffMaxMs = 60000;

        /// <summary>
        /// One reader-writer lock per value, so many threads can read while a writer updates only
        /// that value.
        /// </summary>
        private readonly ReaderWriterLockSlim _publicIpLock;
        private readonly ReaderWriterLockSlim _networkNameLock;
        private readonly ReaderWriterLockSlim _vpnStateLock;
        /// <summary>
        /// Held around DispatchEvent, so only one event is built and sent through the publisher at
        /// a time.
        /// </summary>
        private readonly object _postSynchronizer = new object();
        private IAgentEventPublisher _grpcClient;
        private readonly RouteManager _routeManager;
        /// <summary>
        /// Guards _backoffUntilMsUtc and _consecutiveFailures together, so a reader never pairs the
        /// deadline of one failure with the delay of another.
        /// </summary>
        private readonly object _backoffLock;
        /// <summary>
        /// Set by ReconnectYarkonChannel and read by CanSend without a lock. Being volatile, a
        /// change is seen by the sending thread at once.
        /// </summary>
        private volatile bool _agentCollectorUnreachable;
        /// <summary>
        /// Deadline on the _nowMsUtc clock; until it passes, CanSend refuses to send. Zero means no
        /// backoff is active.
        /// </summary>
        private long _backoffUntilMsUtc;
        /// <summary>
        /// Holds the last backoff delay in milliseconds, not a count. The next failure doubles it,
        /// and zero means there has been no failure since the last reset.
        /// </summary>
        private int _consecutiveFailures;
        private readonly object _suspensionLock = new();
        /// <summary>
        /// Number of BeginPendingOperation calls not yet matched by EndPendingOperation. While it
        /// is above zero, CanSend holds sends back.
        /// </summary>
        private int _suspensionCount;
        /// <summary>
        /// Clock used for all backoff arithmetic, read fresh on every deadline calculation and
        /// comparison. It can be replaced through SetTickCountProvider.
        /// </summary>
        private Func<long> _nowMsUtc;
        private string _publicIp;
        private string _networkName;
        private VPNConnectionState _vpnState;
        /// <summary>
        /// Advanced only when SetConnectionState really changes the state, so a caller holding an
        /// earlier generation can tell whether the state it saw is still current.
        /// </summary>
        private long _vpnStateGeneration;

        /// <summary>
        /// Returns the current clock delegate, so a caller can save it and restore it after
        /// SetTickCountProvider.
        /// </summary>
        internal Func<long> GetTickCountProvider()
        {
            return _nowMsUtc;
        }

        /// <summary>
        /// Swaps the backoff clock. A deadline already stored was computed on the old clock, so
        /// replacing the clock during an active backoff changes how long that backoff lasts.
        /// </summary>
        internal void SetTickCountProvider(Func<long> tickCountProvider)
        {
            _nowMsUtc = tickCountProvider;
        }

        /// <summary>
        /// Returns what SetPublicIp last stored. The setter keeps the value unchanged, null
        /// included; the constructor starts it as an empty string.
        /// </summary>
        public string GetPublicIp()
        {
            _publicIpLock.EnterReadLock();
            try
            {
                return _publicIp;
            }
            finally
            {
                _publicIpLock.ExitReadLock();
            }
        }

        public void SetPublicIp(string publicIp)
        {
            _publicIpLock.EnterWriteLock();
            try
            {
                _publicIp = publicIp;
            }
            finally
            {
                _publicIpLock.ExitWriteLock();
            }
        }

        public string GetNetworkName()
        {
            _networkNameLock.EnterReadLock();
            try
            {
                return _networkName;
            }
            finally
            {
                _networkNameLock.ExitReadLock();
            }
        }

        /// <summary>
        /// Null is stored as an empty string, so GetNetworkName never returns null once the
        /// constructor has run.
        /// </summary>
        public void SetNetworkName(string networkName)
        {
            _networkNameLock.EnterWriteLock();
            try
            {
                _networkName = networkName ?? string.Empty;
            }
            finally
            {
                _networkNameLock.ExitWriteLock();
            }
        }

        public VPNConnectionState GetConnectionState()
        {
            _vpnStateLock.EnterReadLock();
            try
            {
                return _vpnState;
            }
            finally
            {
                _vpnStateLock.ExitReadLock();
            }
        }

        /// <summary>
        /// Writing the current state again does nothing, so the generation counts real transitions
        /// only. For example, setting Connected twice in a row advances it once.
        /// </summary>
        public void SetConnectionState(VPNConnectionState state)
        {
            _vpnStateLock.EnterWriteLock();
            try
            {
                if (_vpnState != state)
                {
                    _vpnState = state;
                    _vpnStateGeneration++;
                }
            }
            finally
            {
                _vpnStateLock.ExitWriteLock();
            }
        }

        /// <summary>
        /// All locks, the route manager and the clock are set up before the connectivity handler is
        /// attached, because that handler calls ResetSendBackoff, which takes _backoffLock. A null
        /// publisher throws ArgumentNullException before any handler is attached.
        /// </summary>
        public YarkonEventReporter(IAgentEventPublisher yarkonAgentServiceClient)
            : base(ReporterName)
        {
            _publicIpLock = new ReaderWriterLockSlim();
            _networkNameLock = new ReaderWriterLockSlim();
            _vpnStateLock = new ReaderWriterLockSlim();
            _routeManager = new RouteManager();
            _backoffLock = new object();
            // The default clock is Environment.TickCount64, a millisecond count since system start
            // that does not jump when the wall clock is changed.
            _nowMsUtc = () => System.Environment.TickCount64;
            _networkName = string.Empty;

            _grpcClient = yarkonAgentServiceClient ?? throw new ArgumentNullException(nameof(yarkonAgentServiceClient));
            _grpcClient.AddConnectionHandler(this.OnAgentCollectorConnectivityChanged);
            // Goes through the setter, so the first value is published under the write lock like
            // every later one.
            SetPublicIp(string.Empty);
        }

        /// <summary>
        /// Runs on any connectivity change the publisher reports. It clears the backoff, so
        /// failures on an old connection do not delay the first send on a new one, then wakes the
        /// sender to retry at once.
        /// </summary>
        private void OnAgentCollectorConnectivityChanged(object sender, EventArgs e)
        {
            ResetSendBackoff();
            WakeSender();
        }

        public override void Dispose()
        {
            // The handler is removed before base disposal, so the publisher stops calling into a
            // reporter that is being torn down.
            _grpcClient.RemoveConnectionHandler(this.OnAgentCollectorConnectivityChanged);
            base.Dispose();
        }

        /// <summary>
        /// Returns true only for Disconnected. The state and the generation are read under one read
        /// lock, so the pair handed back always belongs together.
        /// </summary>
        public bool TryGetConnectionState(out VPNConnectionState state, out long generation)
        {
            _vpnStateLock.EnterReadLock();
            try
            {
                state = _vpnState;
                generation = _vpnStateGeneration;
                return state == VPNConnectionState.Disconnected;
            }
            finally
            {
                _vpnStateLock.ExitReadLock();
            }
        }

        public void SetUserIdentity(
            string tenantId,
            string userId,
            string username)
        {
            // A missing tenant or user ID is logged at Info with the current stack trace, so the
            // log shows which caller supplied it. Processing continues either way.
            if (string.IsNullOrEmpty(tenantId) || string.IsNullOrEmpty(userId))
            {
                ReporterLogger.Info($"Getting UserID --> {userId}{System.Environment.NewLine}" +
                           $"Callstack: {System.Environment.StackTrace}");
                ReporterLogger.Info($"Getting TenantID --> {tenantId}{System.Environment.NewLine}" +
                           $"Callstack: {System.Environment.StackTrace}");
            }

            // With no profile yet, a new profile takes both values as given, even empty ones, and
            // the method returns. Otherwise only non-empty values overwrite the stored profile, so
            // an empty argument never clears a known ID.
            if (GetUserProfile() == null)
            {
                SetUserProfile(new UserProfile { TenantId = tenantId, UserID = userId });
                ReporterLogger.Trace(
                    "Created new UserProfile with TenantId: " + tenantId + ", UserId: " + userId
                );
                return;
            }

            if (!string.IsNullOrEmpty(tenantId))
            {
                SetTenantId(tenantId);
            }

            if (!string.IsNullOrEmpty(userId))
            {
                SetUserId(userId);
            }
        }

        public void SetTenantId(string tenantId)
        {
            // With no profile, one is created first holding the given tenant ID, even if empty.
            // The empty check below then only keeps an existing value from being overwritten.
            if (GetUserProfile() == null)
            {
                SetUserProfile(new UserProfile
                {
                    TenantId = tenantId,
                });
            }

            if (string.IsNullOrEmpty(tenantId))
            {
                ReporterLogger.Trace(
                    "Skipping TenantId update - value is null or empty"
                );
                return;
            }

            GetUserProfile().TenantId = tenantId;
            ReporterLogger.Trace(
                "Updated with TenantId: " + GetUserProfile().TenantId
            );
        }

        public void SetUserId(string userId)
        {
            // There is no empty check here, unlike SetTenantId, so a null or empty user ID
            // overwrites the stored one.
            if (GetUserProfile() == null)
            {
                SetUserProfile(new UserProfile
                {
                    UserID = userId,
                });
            }

            GetUserProfile().UserID = userId;
            ReporterLogger.Trace(
                "Updated with UserID: " + GetUserProfile().UserID
            );
        }

        /// <summary>
        /// Builds and sends through GenerateEvent directly. It therefore bypasses CanSend and
        /// PostEvent's backoff bookkeeping, but still throws NetworkException when the channel is
        /// not connected.
        /// </summary>
        public virtual string SerializeEvent(ReportingEvent reportingEvent)
        {
            return GenerateEvent(reportingEvent);
        }

        /// <summary>
        /// While the flush and environment re-detection run, the unreachable flag makes CanSend
        /// decline with the short reload retry. The finally block clears the flag and wakes the
        /// sender even if Flush or DetectEnvironmentName throws, so sends never stay parked.
        /// </summary>
        public void ReconnectYarkonChannel()
        {
            _agentCollectorUnreachable = true;
            try
            {
                _grpcClient.Flush();
                SetEnvironmentName(DetectEnvironmentName());
            }
            finally
            {
                _agentCollectorUnreachable = false;
                WakeSender();
            }
        }

        /// <summary>
        /// Returns the ToString of the context value under contextKey. It returns defaultValue when
        /// the event, its context, the key or the stored value is null or missing. For example, a
        /// context of {ruleId: 12} gives "12", and an absent ruleName gives the caller's default.
        /// </summary>
        private static string GetSwgContextSafe(
            ReportingEvent reportingEvent,
            string contextKey,
            string defaultValue
        )
        {
            if (reportingEvent != null &&
                reportingEvent.Context != null &&
                reportingEvent.Context.ContainsKey(contextKey) &&
                reportingEvent.Context[contextKey] != null)
            {
                return reportingEvent.Context[contextKey].ToString();
            }

            return defaultValue;
        }

        /// <summary>
        /// Each rule field falls back to "UNKNOWN" on its own, so a partial context still yields a
        /// complete message.
        /// </summary>
        protected SWGCommonAttributes BuildSwgCommonAttributes(ReportingEvent reportingEvent)
        {
            return new SWGCommonAttributes
            {
                UrlAttributes = BuildUrlAttributes(reportingEvent),

                RuleId      = GetSwgContextSafe(reportingEvent, "ruleId", "UNKNOWN"),
                RuleName    = GetSwgContextSafe(reportingEvent, "ruleName", "UNKNOWN"),
                SwgAction   = GetSwgContextSafe(reportingEvent, "swgAction", "UNKNOWN"),
            };
        }

        /// <summary>
        /// Each URL field is read from its own context key and falls back to "UNKNOWN"
        /// independently.
        /// </summary>
        protected UrlAttributes BuildUrlAttributes(ReportingEvent reportingEvent)
        {
            var urlAttributes = new UrlAttributes
            {
                IpAddress       = GetSwgContextSafe(reportingEvent, "destinationIp", "UNKNOWN"),
                DomainName      = GetSwgContextSafe(reportingEvent, "domainName", "UNKNOWN"),
                OriginalFullUrl = GetSwgContextSafe(reportingEvent, "originalFullURL", "UNKNOWN"),
                Url             = GetSwgContextSafe(reportingEvent, "url", "UNKNOWN"),
                UrlParameters   = GetSwgContextSafe(reportingEvent, "urlParameters", "UNKNOWN"),
            };

            // Each element of urlCategory goes through ToString and int.Parse, so ["3", 17] adds 3
            // and 17. A non-numeric element throws FormatException out of the builder, and the
            // send fails.
            if (reportingEvent != null && reportingEvent.Context.ContainsKey("urlCategory") && reportingEvent.Context["urlCategory"] != null)
            {
                foreach (var categoryValue in (System.Collections.IEnumerable)reportingEvent.Context["urlCategory"])
                {
                    urlAttributes.UrlCategory.Add(int.Parse(categoryValue.ToString()));
                }
            }

            return urlAttributes;
        }

        protected AgentCommonAttributes BuildAgentCommonAttributes(ReportingEvent reportingEvent)
        {
            return new AgentCommonAttributes
            {
                Common = new Com.EVBEZO.Yarkon.Common.CommonAttributes
                {
                    UniqueEventId = Guid.NewGuid().ToString(),
                    EventTime = Timestamp.FromDateTime(reportingEvent.EventTime.ToUniversalTime()),
                    TimeZone = TimeZoneIds.LocalIana,
                    Environment = !string.IsNullOrEmpty(GetEnvironmentName()) ? GetEnvironmentName() : "UNKNOWN",
                    Producer = Com.EVBEZO.Yarkon.Common.PRODUCER.Agent,
                    EventType = !string.IsNullOrEmpty(reportingEvent.EventName) ? reportingEvent.EventName : "UNKNOWN",
                },
                Action = !string.IsNullOrEmpty(reportingEvent.EventAction) ? reportingEvent.EventAction : "UNKNOWN",
                TenantId = !string.IsNullOrEmpty(reportingEvent.TenantId) ? reportingEvent.TenantId : "UNKNOWN",
                UserId = !string.IsNullOrEmpty(reportingEvent.UserId) ? reportingEvent.UserId : "UNKNOWN",
                UserType = Com.EVBEZO.Yarkon.Agent.Common.UserType.UnspecifiedUserType,
                DeviceId = !string.IsNullOrEmpty(reportingEvent.DeviceId) ?
                            reportingEvent.DeviceId : (!string.IsNullOrEmpty(DeviceId) ? DeviceId : "UNKNOWN"),
                AppVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString(),
                DeviceType = DeviceType.Desktop,
                Os = "win",
                OsVersion = System.Environment.OSVersion.Version != null ? System.Environment.OSVersion.Version.ToString() : "UNKNOWN",
                ClientTimeZone = TimeZoneIds.LocalIana,
                LocalIp = GetSourceIp(reportingEvent, "sourceIp", "0.0.0.0"),
                HomeRouterPublicIp = IsUsablePublicIp(GetPublicIp()) ? GetPublicIp() : "0.0.0.0",
                SessionId = !string.IsNullOrEmpty(reportingEvent.SessionId) ? reportingEvent.SessionId : "UNKNOWN",
                VpnConnected = IsVpnConnected(),
                Architecture = GetArchitecture(),
                OsUserSid = reportingEvent.OsUserSid ?? string.Empty,
                OsUserName = reportingEvent.OsUserName ?? string.Empty,
            };
        }

        /// <summary>
        /// Reports the architecture of the running process, which can differ from the machine's.
        /// Any value outside the three cases gives an empty string.
        /// </summary>
        protected string GetArchitecture()
        {
            return RuntimeInformation.ProcessArchitecture switch
            {
                Architecture.Arm64 => "arm64",
                Architecture.X64 => "x64",
                Architecture.X86 => "x86",
                _ => string.Empty,
            };
        }

        /// <summary>
        /// Only Connected counts; every other state, including ones in transition, reports false.
        /// </summary>
        protected bool IsVpnConnected()
        {
            return GetConnectionState() == VPNConnectionState.Connected;
        }

        protected bool IsUsablePublicIp(string publicIp)
        {
            return GeoIpHelper.IsUsablePublicIp(publicIp);
        }

        protected string GetSourceIp(ReportingEvent reportingEvent, string contextKey, string defaultValue)
        {
            try
            {
                var ip = GetSwgContextSafe(reportingEvent, "sourceIp", "0.0.0.0");
                int interfaceIndex = _routeManager.GetDefaultRouteInterfaceIndex();
                if (ip == "0.0.0.0" && interfaceIndex > 0)
                {
                    string interfaceIp = NetworkInterfaceHelper.GetIpv4Address(NetworkInterfaceHelper.GetInterfaceByIndex(interfaceIndex))?.ToString();
                    if (!string.IsNullOrEmpty(interfaceIp))
                    {
                        ip = interfaceIp;
                    }
                }
                return ip;
            }
            catch
            {
                return "0.0.0.0";
            }
        }

        /// <summary>
        /// Network ID and name come from the event context, not from the name stored through
        /// SetNetworkName.
        /// </summary>
        protected Network BuildNetwork(ReportingEvent reportingEvent)
        {
            return new Network()
            {
                NetworkId = GetSwgContextSafe(reportingEvent, "networkID", "UNKNOWN"),
                NetworkName = GetSwgContextSafe(reportingEvent, "networkName", "UNKNOWN"),
            };
        }

        /// <summary>
        /// Process ID and payload size are parsed from their context text. An absent process ID
        /// becomes 0 and an absent payload size becomes -1, while a present but non-numeric value
        /// throws FormatException. For example, {payloadSize: "2048"} gives 2048. MimeType alone
        /// defaults to empty rather than "UNKNOWN".
        /// </summary>
        protected MalwareCommonAttributes BuildMalwareCommonAttributes(ReportingEvent reportingEvent)
        {
            return new MalwareCommonAttributes()
            {
                UrlAttributes = BuildUrlAttributes(reportingEvent),
                SourceApplicationName = GetSwgContextSafe(reportingEvent, "sourceApplicationName", "UNKNOWN"),
                SourceApplicationProcessId = (uint)(reportingEvent != null &&
                                             reportingEvent.Context != null &&
                                             reportingEvent.Context.ContainsKey("sourceApplicationProcessId") &&
                                             reportingEvent.Context["sourceApplicationProcessId"] != null ?
                                             (int)uint.Parse(reportingEvent.Context?["sourceApplicationProcessId"].ToString()) :
                                             0),
                PayloadSizeBytes = reportingEvent != null &&
                                   reportingEvent.Context != null &&
                                   reportingEvent.Context.ContainsKey("payloadSize") &&
                                   reportingEvent.Context["payloadSize"] != null ?
                                   long.Parse(reportingEvent.Context?["payloadSize"].ToString()) :
                                   -1,
                MimeType = GetSwgContextSafe(reportingEvent, "mimeType", string.Empty),
                FileName = GetSwgContextSafe(reportingEvent, "fileName", "UNKNOWN"),
            };
        }

        protected VpnAttributes BuildVpnAttributes(ReportingEvent reportingEvent)
        {
            return new VpnAttributes()
            {
                Protocol = ParseVpnProtocolType(GetSwgContextSafe(reportingEvent, "vpn_protocol", "0")),
                VpnPeerIp = "0.0.0.0",
                GwInternalIp = GetSwgContextSafe(reportingEvent, "gateway_internal_ip", "0.0.0.0"),
                PublicIp = GetSwgContextSafe(reportingEvent, "public_ip", "0.0.0.0"),
            };
        }

        /// <summary>
        /// Matches only the exact strings "1", "2" and "3". Anything else, including null, " 1" or
        /// "01", yields UndefinedProtocolType.
        /// </summary>
        public VPN_PROTOCOL_TYPE ParseVpnProtocolType(string protocol)
        {
            switch (protocol)
            {
                case "1":
                    return VPN_PROTOCOL_TYPE.Wireguard;
                case "2":
                    return VPN_PROTOCOL_TYPE.Ipsec;
                case "3":
                    return VPN_PROTOCOL_TYPE.Openvpn;
                default:
                    return VPN_PROTOCOL_TYPE.UndefinedProtocolType;
            }
        }

        /// <summary>
        /// Type and message come from error_code and error_message, each falling back to "UNKNOWN"
        /// on its own.
        /// </summary>
        protected Com.EVBEZO.Yarkon.Agent.Common.Error BuildError(ReportingEvent reportingEvent)
        {
            return new Com.EVBEZO.Yarkon.Agent.Common.Error()
            {
                ErrorType = GetSwgContextSafe(reportingEvent, "error_code", "UNKNOWN"),
                ErrorMessage = GetSwgContextSafe(reportingEvent, "error_message", "UNKNOWN"),
            };
        }

        /// <summary>
        /// Formats a line from the health status. Serving gives "&lt;name&gt; received
        /// successfully: &lt;json&gt;", and any other status is named in a failure line.
        /// </summary>
        private string HandleHealthCheckResponse(HealthCheckResponse healtCheckResponse, string defaultName, string jsonObject)
        {
            var result = string.Empty;
            switch (healtCheckResponse.Status)
            {
                case HealthCheckResponse.Types.ServingStatus.Serving:
                    result = defaultName + " received successfully: " + jsonObject;
                    break;
                default:
                    result = $"{defaultName} event receive failed: {healtCheckResponse.Status}";
                    break;
            }
            return result;
        }

        /// <summary>
        /// Joins client and server errors into one failure text. With defaultName "SdpLogin",
        /// client errors a and b, and server error text c, the result is "SdpLoginevent sent
        /// faileda; b; c". With no error part set, the success text carries the JSON. Reply errors
        /// are never thrown, so PostEvent treats such a reply as a working transport and resets the
        /// backoff.
        /// </summary>
        protected string BuildSendResult(YarkonReply reply, string defaultName, string jsonObject)
        {
            var analyticsGenerationStatus = string.Empty;
            if (reply.Error?.ClientError?.Error != null)
            {
                analyticsGenerationStatus += $"{defaultName}event sent failed" +
                    string.Join("; ", reply.Error.ClientError.Error);
            }

            if (reply.Error?.ServerError?.Error != null)
            {
                if (string.IsNullOrEmpty(analyticsGenerationStatus))
                {
                    analyticsGenerationStatus = $"{defaultName}event sent failed";
                }
                else
                {
                    analyticsGenerationStatus += "; ";
                }
                analyticsGenerationStatus += reply.Error.ServerError.Error;
            }

            if (analyticsGenerationStatus == string.Empty)
            { 
                analyticsGenerationStatus = $"{defaultName}event is sent successfully:" + jsonObject;
            }

            return analyticsGenerationStatus;
        }

        // ── Send suspension ─────────────────────────────────────

        public void BeginPendingOperation()
        {
            // Each call must be matched by one EndPendingOperation. While any are open, CanSend
            // defers sending and asks for a retry after BackoffMinMs.
            lock (_suspensionLock)
            {
                _suspensionCount++;
            }
        }

        public void EndPendingOperation()
        {
            // An End with nothing open is ignored, so the count never goes negative. Only the End
            // that brings the count to zero wakes the sender, and it does so after leaving the
            // lock, so WakeSender never runs under _suspensionLock. With two nested operations,
            // the first End returns early and the second one wakes.
            lock (_suspensionLock)
            {
                if (_suspensionCount == 0)
                {
                    return;
                }
                _suspensionCount--;
                if (_suspensionCount > 0)
                {
                    return;
                }
            }
            WakeSender();
        }

        internal bool HasPendingOperations()
        {
            // Read under the same lock as the updates, so it always sees the latest count.
            lock (_suspensionLock)
            {
                return _suspensionCount > 0;
            }
        }

        /// <summary>
        /// Checks run in a fixed order, and the first match sets the wait. A reconnect in progress
        /// gives 100 ms, no channel gives 60000 ms, open pending operations give 1000 ms, and an
        /// active backoff gives its remaining time capped at 60000 ms. For example, a backoff
        /// ending 2500 ms from now yields 2500. When every check passes, the interval is 0 and
        /// sending may go ahead.
        /// </summary>
        protected override bool CanSend(
            out int retryIntervalMs)
        {
            if (_agentCollectorUnreachable)
            {
                retryIntervalMs = ReloadRetryIntervalMs;
                return false;
            }

            if (!_grpcClient.GetIsConnected())
            {
                retryIntervalMs = ConnectivityRetryIntervalMs;
                return false;
            }

            if (HasPendingOperations())
            {
                retryIntervalMs = BackoffMinMs;
                return false;
            }

            // A deadline already passed gives zero or less here, which counts as no backoff.
            var remaining = GetBackoffRemainingMs();
            if (remaining > 0)
            {
                retryIntervalMs = (int)Math.Min(remaining, ConnectivityRetryIntervalMs);
                return false;
            }

            retryIntervalMs = 0;
            return true;
        }

        /// <summary>
        /// A zero deadline means no backoff. Otherwise the result is the deadline minus now, which
        /// turns negative once the deadline has passed.
        /// </summary>
        private long GetBackoffRemainingMs()
        {
            lock (_backoffLock)
            {
                return _backoffUntilMsUtc == 0
                    ? 0
                    : _backoffUntilMsUtc - _nowMsUtc();
            }
        }

        /// <summary>
        /// Doubles the stored delay on each failure, starting at BackoffMinMs and capped at
        /// BackoffMaxMs. Successive failures give 1000, 2000, 4000, 8000, 16000 and 32000 ms, then
        /// 60000 ms, where it stays. The deadline is taken from the current clock, so a failure
        /// during an active backoff restarts the window rather than adding to it.
        /// </summary>
        private void ExtendBackoffOnTransportFailure(
            StatusCode? grpcStatus)
        {
            int delayMs;
            lock (_backoffLock)
            {
                delayMs = _consecutiveFailures == 0
                    ? BackoffMinMs
                    : Math.Min(_consecutiveFailures * 2, BackoffMaxMs);
                _consecutiveFailures = delayMs;
                _backoffUntilMsUtc = _nowMsUtc() + delayMs;
            }

            // Logged after leaving the lock. When no gRPC status is available, for example when
            // the inner exception is not an RpcException, the text says "unknown status".
            ReporterLogger.Trace(
                $"Yarkon transport failed ({grpcStatus?.ToString() ?? "unknown status"}); " +
                $"parking sends for {delayMs} ms");
        }

        /// <summary>
        /// Clears delay and deadline together, so the next failure starts again at BackoffMinMs.
        /// </summary>
        private void ResetSendBackoff()
        {
            lock (_backoffLock)
            {
                _consecutiveFailures = 0;
                _backoffUntilMsUtc = 0;
            }
        }

        /// <summary>
        /// A successful dispatch resets the backoff. A NetworkException that is neither
        /// rate-limited nor temporary extends the backoff and is rethrown unchanged. Other
        /// NetworkExceptions, and every other exception type, pass through without touching the
        /// backoff.
        /// </summary>
        protected override string PostEvent(
            ReportingEvent reportingEvent)
        {
            // The two name constants decide the route: when they match, the event goes to Snowplow
            // over HTTP; otherwise it goes through GenerateEvent to gRPC.
            if (ReporterName.Equals(SnowplowReporterName))
            {
                var snowplowTracking = PostToSnowplow(reportingEvent);
                return reportingEvent.EventName + " event is sent successfully Snowplow Server returned: " + snowplowTracking;
            }

            try
            {
                var result = GenerateEvent(reportingEvent);
                ResetSendBackoff();
                return result;
            }
            catch (NetworkException ex)
                when (!ex.IsRateLimited() && !ex.IsTemporary())
            {
                // The status code is taken from a wrapped RpcException when there is one, and it
                // is used only in the log line.
                ExtendBackoffOnTransportFailure((ex.InnerException as RpcException)?.StatusCode);
                throw;
            }
        }

        /// <summary>
        /// A missing channel becomes a NetworkException before any message is built, with its third
        /// flag set. An RpcException from a send is wrapped with its second flag set only for
        /// DeadlineExceeded. NetworkException itself decides how those flags map to IsTemporary and
        /// IsRateLimited. Exceptions of other types, such as schema lookup or parse failures, leave
        /// unwrapped.
        /// </summary>
        private string GenerateEvent(ReportingEvent reportingEvent)
        {
            if (!_grpcClient.GetIsConnected())
            {
                throw new NetworkException(
                    new InvalidOperationException("Yarkon channel not yet available"),
                    false,
                    true);
            }

            try
            {
                // The lock spans both building and sending, so concurrent callers, SerializeEvent
                // included, run one at a time.
                lock(_postSynchronizer)
                {
                    return DispatchEvent(reportingEvent);
                }
            }
            catch (RpcException ex)
            {
                throw new NetworkException(
                    ex,
                    ex.StatusCode == StatusCode.DeadlineExceeded,
                    false);
            }
        }

        /// <summary>
        /// Picks the builder by exact, case-sensitive event name. Names with their own protobuf
        /// message go to their own builder. The BiGeneralEvent cases that carry a version are
        /// validated and converted against an embedded schema, and the rest, the default included,
        /// use the overload without a schema. Because it is public, a direct call skips
        /// GenerateEvent's connectivity check, its lock and its RpcException wrapping.
        /// </summary>
        public string DispatchEvent(ReportingEvent reportingEvent)
        {
            switch (reportingEvent.EventName)
            {
                case "traffic|swg|firefly":
                    return SendFireflyEvent(reportingEvent);
                case "security|anti_tampering_event":
                    return SendAntiTamperingEvent(reportingEvent);
                case "traffic|swg|url_block":
                    return SendTrafficSwgUrlBlock(reportingEvent);
                case "traffic|swg|url_warn":
                    return SendTrafficSwgUrlWarn(reportingEvent);
                case "network|choose_network":
                    return SendNetworkChooseNetwork(reportingEvent);
                case "network|connect|success":
                    return SendNetworkConnectSuccess(reportingEvent);
                case "network|connect_user_initiated":
                    return SendNetworkConnectUserInitiated(reportingEvent);
                case "network|connect_app_initiated":
                    return SendNetworkConnectAppInitiated(reportingEvent);
                case "network|connect_failure":
                    return SendNetworkConnectFailure(reportingEvent);
                case "network|disconnect_user_initiated":
                    return SendNetworkDisconnectUserInitiated(reportingEvent);
                case "network|ping":
                    return SendNetworkPing(reportingEvent);
                case "sdp|login":
                    return SendSdpLogin(reportingEvent);
                case "sdp|login_success":
                    return SendSdpLoginSuccess(reportingEvent);
                case "sdp|login_failed":
                    return SendSdpLoginFailed(reportingEvent);
                case "sdp|socket|dropped":
                    return SendSdpSocketDropped(reportingEvent);
                case "device|register":
                    return SendDeviceRegister(reportingEvent);
                case "device|register_failed":
                    return SendDeviceRegisterFailed(reportingEvent);
                case "device|register_success":
                    return SendDeviceRegisterSuccess(reportingEvent);
                case "system|awake":
                    return SendSystemAwake(reportingEvent);
                case "health_check":
                    // health_check goes through the publisher's health client, and
                    // health_check_443 goes through the publisher's own CheckHealth call.
                    return CheckHealthHighPort(reportingEvent);
                case "health_check_443":
                    return CheckHealthLowPort(reportingEvent);
                case "settings|general|disable_notifications":
                    return SendSettingsGeneralDisableNotifications(reportingEvent);
                case "settings|general|enable_notifications":
                    return SendSettingsGeneralEnableNotifications(reportingEvent);
                case "settings|network|disable_always_on":
                    return SendSettingsNetworkDisableAlwaysOn(reportingEvent);
                case "settings|network|enable_trusted_networks":
                    return SendSettingsNetworkEnableTrustedNetworks(reportingEvent);
                case "settings|network|trusted_network_added":
                    return SendSettingsNetworkTrustedNetworkAdded(reportingEvent);
                case "settings|network|trusted_network_removed":
                    return SendSettingsNetworkTrustedNetworkRemoved(reportingEvent);
                case "workspace|logout":
                    return SendWorkspaceLogout(reportingEvent);
                case "support|support|run_troubleshooting_start":
                    return SendSupportRunTroubleshootingStart(reportingEvent);
                case "support|support|run_troubleshooting_completed":
                    return SendSupportRunTroubleshootingCompleted(reportingEvent);
                case "support|support|run_troubleshooting_failed":
                    return SendSupportRunTroubleshootingFailed(reportingEvent);
                case "support|user_guides|enter":
                    return SendSupportUserGuidesEnter(reportingEvent);
                case "traffic|swg|malware_protection|infected_payload":
                    return SendMalwareInfectedPayload(reportingEvent);
                case "traffic|swg|malware_protection|scan_skipped":
                    return SendMalwareScanSkipped(reportingEvent);
                case "settings|network|disable_wifi_security":
                    return SendSettingsNetworkDisableWifiSecurity(reportingEvent);
                case "settings|network|enable_wifi_security":
                    return SendSettingsNetworkEnableWifiSecurity(reportingEvent);
                case "settings|network|enable_always_on":
                    return SendSettingsNetworkEnableAlwaysOn(reportingEvent);
                case "settings|protocols|vpn_changed":
                    return SendSettingsProtocolsVpnChanged(reportingEvent);
                case "support|chat|start":
                    return SendSupportChatStart(reportingEvent);
                case "network|disconnect_app_initiated":
                    return SendNetworkDisconnectAppInitiated(reportingEvent);
                case "system|sleep":
                    return SendSystemSleep(reportingEvent);
                case "workspace|launch":
                    return SendWorkspaceLaunch(reportingEvent);
                case "settings|general|disable_connect_on_launch":
                    return SendSettingsGeneralDisableConnectOnLaunch(reportingEvent);
                case "settings|general|enable_connect_on_launch":
                    return SendSettingsGeneralEnableConnectOnLaunch(reportingEvent);
                case "settings|network|disable_trusted_networks":
                    return SendSettingsNetworkDisableTrustedNetworks(reportingEvent);
                case "settings|general|check_for_updates":
                    return SendSettingsGeneralCheckForUpdates(reportingEvent);
                case "workspace|web|authentication_completed":
                    return SendWorkspaceWebAuthSuccess(reportingEvent);
                case "dpc|device_dpc_failed":
                    return SendDeviceDpcFailed(reportingEvent);
                case "network|trusted_network_https_server_check":
                    // These names use the overload without a schema, so every context entry is
                    // sent as text or as a list of strings.
                    return SendBiGeneralEvent(reportingEvent);
                case "mtu|detection-failed":
                case "mtu|value-updated":
                    return SendBiGeneralEvent(reportingEvent);
                // The following events will be sent as BiGeneralEvent
                // till their protobuf messages are not created/exist
                case "workspace|auto_logout":
                case "firefly|generic_event":
                case "sdpv2|status":
                case "login|switch_user":
                case "swg|generic_event":
                case "sdpv2|statistics":
                case "hm|error_message":
                case "metric|dcp|osquery":
                case "start_agent_app":
                case "metric|startup|connect|completion_time":
                case "metric|connect|disconnect|completion_time":
                case "click|reset_from_main_tab":
                case "netfilter|event_failed_to_start":
                case "click|quit":
                case "click|reset_from_support_tab":
                case "metric|awake|connect|completion_time":
                case "dpc|osquery":
                case "sdpv2|error":
                    // The version string selects the schema resource. For sdpv2|status at 1_0_0,
                    // the resource must end in "_1_0_0.sdpv2_status.json".
                    return SendBiGeneralEvent(reportingEvent, "1_0_0");
                case "agent|init|installation-id-inputs|start-single":
                    return SendBiGeneralEvent(reportingEvent, "1_0_0");
                case "agent|dpc|execute-policy|failed":
                case "agent|dpc|get-dpc-policy|failed":
                    // These names use version 1_0_1 schemas. Any name added to a versioned case
                    // needs a matching embedded resource, or LoadSchemaJson throws
                    // FileNotFoundException and the send fails.
                    return SendBiGeneralEvent(reportingEvent, "1_0_1");
                default: 
                    // Unknown names fall back to the overload without a schema, so a new event
                    // type is still delivered without a dedicated case.
                    return SendBiGeneralEvent(reportingEvent);
            }
        }
        /// <summary>
        /// Sends the event's prebuilt JsonObject unchanged and returns the HTTP status name
        /// followed by the response body, for example "OK" and then the body text. Only
        /// HttpRequestException is wrapped as NetworkException; a non-success status comes back as
        /// text, not as an exception.
        /// </summary>
        protected string PostToSnowplow(ReportingEvent reportingEvent)
        {
            try
            {
                string jsonObject = reportingEvent.JsonObject;
                var result = SendSnowplowRequest(jsonObject);
                // The body is copied into memory first, so it can be decoded as UTF-8 in one
                // piece.
                using (var ms = new MemoryStream())
                {
                    result
                        .Content
                        .ReadAsStream()
                        .CopyTo(ms);

                    string snowplowResult = result.StatusCode.ToString() + " " + System.Text.Encoding.UTF8.GetString(ms.ToArray());

                    return snowplowResult;
                }
            }
            catch (HttpRequestException ex)
            {
                throw new NetworkException(ex, false, false);
            }
        }

        /// <summary>
        /// Builds a POST whose content is the tracking JSON as UTF-8 application/json to a fixed
        /// collector address. The response is returned unread for PostToSnowplow to consume.
        /// </summary>
        protected HttpResponseMessage SendSnowplowRequest(string tracking)
        {
            HttpRequestMessage request = new HttpRequestMessage();
            request.Method = HttpMethod.Post;

            request.RequestUri = new Uri("https://sp-collector.example/com.snowplowanalytics.snowplow/tp2");
            var content = new StringContent(tracking, System.Text.Encoding.UTF8, "application/json");
            request.Content = content;
            // A new HttpClient is created for each request, and Send blocks the calling thread
            // until the response arrives.
            HttpClient client = new HttpClient();
            var result = client.Send(request);

            return result;
        }

        /// <summary>
        /// URL-block events combine the rule and URL attributes with the agent attributes. The
        /// fixed label TrafficSwgUrlBlock names the result text.
        /// </summary>
        protected string SendTrafficSwgUrlBlock(
            ReportingEvent reportingEvent)
        {
            var swgUrlBlock = new TrafficSwgUrlBlock()
            {
                SwgCommon = BuildSwgCommonAttributes(reportingEvent),
                AgentCommon = BuildAgentCommonAttributes(reportingEvent),
            };

            YarkonReply reply = _grpcClient.SendTrafficUrlBlock(swgUrlBlock);
            return BuildSendResult(reply, "TrafficSwgUrlBlock", JsonConvert.SerializeObject(swgUrlBlock));
       }

        /// <summary>
        /// Expects the whole security event as protobuf JSON in the fireflyEventData context entry.
        /// An absent or empty entry, or JSON that fails protobuf parsing, is logged and returns an
        /// empty string without calling the publisher. Any AgentCommon carried in the JSON is
        /// replaced by the attributes built here.
        /// </summary>
        protected string SendFireflyEvent(
            ReportingEvent reportingEvent)
        {
            string eventJson = GetSwgContextSafe(reportingEvent, "fireflyEventData", string.Empty);
            if (string.IsNullOrEmpty(eventJson))
            {
                ReporterLogger.Warn("fireflyEventData is null or empty");
                return string.Empty;
            }

            var securityEvent = ParseProtoJson<SecurityEvent>(eventJson);
            if (securityEvent == null)
            {
                ReporterLogger.Warn("Failed to create SecurityEvent from fireflyEventData: " + eventJson);
                return string.Empty;
            }

            securityEvent.AgentCommon = BuildAgentCommonAttributes(reportingEvent);

            // The result text is labelled with the event name rather than a fixed message name.
            YarkonReply reply = _grpcClient.SendSecurityEvent2(securityEvent);
            return BuildSendResult(reply, reportingEvent.EventName, JsonConvert.SerializeObject(securityEvent));
        }

        /// <summary>
        /// The registry holds the file that defines the protobuf wrapper types such as Int32Value,
        /// so the parser can resolve Any fields that pack those types. A new registry and parser
        /// are built on every call. Only InvalidProtocolBufferException is caught: it is written to
        /// standard error and turned into a null result, while other exceptions from Parse
        /// propagate.
        /// </summary>
        protected static TProtobuf? ParseProtoJson<TProtobuf>(string eventJson) where TProtobuf : IMessage, new()
        {
            TypeRegistry registry = TypeRegistry.FromFiles(new List<FileDescriptor>
            {
                Int32Value.Descriptor.File
            }.ToArray());
            JsonParser parser = new JsonParser(JsonParser.Settings.Default.WithTypeRegistry(registry));

            try
            {
                return parser.Parse<TProtobuf>(eventJson);
            }
            catch (InvalidProtocolBufferException e)
            {
                Console.Error.WriteLine("Failed to parse JSON: " + e.Message);
                return default(TProtobuf?);
            }
        }

        protected string SendAntiTamperingEvent(
            ReportingEvent reportingEvent)
        {
            AntiTamperingEvent antiTampering;
            object payload;
            // The context must hold an AntiTamperingEvent object itself, not JSON. A missing key
            // and a value of another type log the same warning and return an empty string without
            // sending.
            if (!reportingEvent.Context.TryGetValue("antiTamperingEvent", out payload))
            {
                ReporterLogger.Warn("AntiTamperingEvent payload is null or missing");
                return string.Empty;
            }
            antiTampering = payload as AntiTamperingEvent;
            if (antiTampering == null)
            {
                ReporterLogger.Warn("AntiTamperingEvent payload is null or missing");
                return string.Empty;
            }

            var securityEvent = new AgentSecurityEvent()
            {
                AgentCommon = BuildAgentCommonAttributes(reportingEvent),
                AntiTamperingEvent = antiTampering,
            };

            YarkonReply reply = _grpcClient.SendAgentSecurityEvent2(securityEvent);

            return BuildSendResult(reply, reportingEvent.EventName, JsonConvert.SerializeObject(securityEvent));
        }

        /// <summary>
        /// Built exactly like the URL-block event, with the warn message type, its own publisher
        /// call and its own label.
        /// </summary>
        protected string SendTrafficSwgUrlWarn(
            ReportingEvent reportingEvent)
        {
            var swgUrlWarn = new TrafficSwgUrlWarn()
            {
                SwgCommon = BuildSwgCommonAttributes(reportingEvent),
                AgentCommon = BuildAgentCommonAttributes(reportingEvent),
            };

            YarkonReply reply = _grpcClient.SendTrafficUrlWarn(swgUrlWarn);
            return BuildSendResult(reply, "TrafficSwgUrlWarn", JsonConvert.SerializeObject(swgUrlWarn));
        }

        /// <summary>
        /// Network attributes come from the networkID and networkName context keys, each falling
        /// back to "UNKNOWN".
        /// </summary>
        protected string SendNetworkChooseNetwork(
            ReportingEvent reportingEvent)
        {
            var chooseNetwork = new NetworkChooseNetwork()
            {
                AgentCommon = BuildAgentCommonAttributes(reportingEvent),
                Network = BuildNetwork(reportingEvent),
                
            };

            YarkonReply reply = _grpcClient.SendNetworkChooseNetwork(chooseNetwork);
            return BuildSendResult(reply, "NetworkChooseNetwork", JsonConvert.SerializeObject(chooseNetwork));
        }

        /// <summary>
        /// Among the network events, only connect success and ping also carry VPN attributes, built
        /// from the vpn_protocol, gateway_internal_ip and public_ip keys.
        /// </summary>
        protected string SendNetworkConnectSuccess(
            ReportingEvent reportingEvent)
        {
            var connectNetwork = new NetworkConnectSuccess()
            {
                AgentCommon = BuildAgentCommonAttributes(reportingEvent),
                Network = BuildNetwork(reportingEvent),
                VpnAttributes = BuildVpnAttributes(reportingEvent),
            };

            YarkonReply reply = _grpcClient.SendNetworkConnectSuccess(connectNetwork);
            return BuildSendResult(reply, "NetworkConnectSuccess", JsonConvert.SerializeObject(connectNetwork));
        }

        protected string SendNetworkConnectUserInitiated(
            ReportingEvent reportingEvent)
        {
            var connectNetwork = new NetworkConnectUserInitiated()
            {
                AgentCommon = BuildAgentCommonAttributes(reportingEvent),
                Network = BuildNetwork(reportingEvent),
            };

            YarkonReply reply = _grpcClient.SendNetworkConnectUserInitiated(connectNetwork);
            return BuildSendResult(reply, "NetworkConnectUserInitiated", JsonConvert.SerializeObject(connectNetwork));
        }

        protected string SendNetworkConnectAppInitiated(
            ReportingEvent reportingEvent)
        {
            var connectNetwork = new NetworkConnectAppInitiated()
            {
                AgentCommon = BuildAgentCommonAttributes(reportingEvent),
                Network = BuildNetwork(reportingEvent),
            };

            YarkonReply reply = _grpcClient.SendNetworkConnectAppInitiated(connectNetwork);
            return BuildSendResult(reply, "NetworkConnectAppInitiated", JsonConvert.SerializeObject(connectNetwork));
        }

        /// <summary>
        /// A connect failure adds the error code and message from the context to the network
        /// attributes.
        /// </summary>
        protected string SendNetworkConnectFailure(
            ReportingEvent reportingEvent)
        {
            var connectFailureNetwork = new NetworkConnectFailure()
            {
                AgentCommon = BuildAgentCommonAttributes(reportingEvent),
                Network = BuildNetwork(reportingEvent),
                Error = BuildError(reportingEvent),
            };

            YarkonReply reply = _grpcClient.SendNetworkConnectFailure(connectFailureNetwork);
            return BuildSendResult(reply, "NetworkConnectFailure", JsonConvert.SerializeObject(connectFailureNetwork));
        }

        protected string SendNetworkDisconnectUserInitiated(
            ReportingEvent reportingEvent)
        {
            var disconnectNetwork = new NetworkDisconnectUserInitiated()
            {
                AgentCommon = BuildAgentCommonAttributes(reportingEvent),
                Network = BuildNetwork(reportingEvent),
            };

            YarkonReply reply = _grpcClient.SendNetworkDisconnectUserInitiated(disconnectNetwork);
            return BuildSendResult(reply, "NetworkDisconnectUserInitiated", JsonConvert.SerializeObject(disconnectNetwork));
        }

        /// <summary>
        /// Latency is read straight from the context and parsed as a double, so the key must hold a
        /// numeric text such as "42.5". A missing, null or non-numeric value makes this builder
        /// throw before anything is sent. The gateway location defaults to empty.
        /// </summary>
        protected string SendNetworkPing(
            ReportingEvent reportingEvent)
        {
            var networkPing = new NetworkPing()
            {
                AgentCommon = BuildAgentCommonAttributes(reportingEvent),
                GatewayLocation = GetSwgContextSafe(reportingEvent, "gateway_location", string.Empty),
                Latency = double.Parse(reportingEvent.Context?["latency"].ToString()),
                VpnAttributes = BuildVpnAttributes(reportingEvent),
                Network = BuildNetwork(reportingEvent),
            };

            YarkonReply reply = _grpcClient.SendNetworkPing(networkPing);
            return BuildSendResult(reply, "NetworkPing", JsonConvert.SerializeObject(networkPing));
        }

        /// <summary>
        /// A login attempt carries only the agent attributes.
        /// </summary>
        protected string SendSdpLogin(
            ReportingEvent reportingEvent)
        {
            var sdpLogin = new SdpLogin()
            {
                AgentCommon = BuildAgentCommonAttributes(reportingEvent),
            };

            YarkonReply reply = _grpcClient.SendSdpLogin(sdpLogin);
            return BuildSendResult(reply, "SdpLogin", JsonConvert.SerializeObject(sdpLogin));
        }

        protected string SendSdpLoginSuccess(
            ReportingEvent reportingEvent)
        {
            var sdpSuccessLogin = new SdpLoginSuccess()
            {
                AgentCommon = BuildAgentCommonAttributes(reportingEvent),
            };

            YarkonReply reply = _grpcClient.SendSdpLoginSuccess(sdpSuccessLogin);
            return BuildSendResult(reply, "SdpLoginSuccess", JsonConvert.SerializeObject(sdpSuccessLogin));
        }

        protected string SendSdpLoginFailed(
            ReportingEvent reportingEvent)
        {
            // A failed login carries the error code and message read from the context.
            var sdpLoginFailed = new SdpLoginFailed()
            {
                AgentCommon = BuildAgentCommonAttributes(reportingEvent),
                Error = BuildError(reportingEvent),
            };

            YarkonReply reply = _grpcClient.SendSdpLoginFailed(sdpLoginFailed);
            return BuildSendResult(reply, "SdpLoginFailed", JsonConvert.SerializeObject(sdpLoginFailed));
        }

        protected string SendSdpSocketDropped(
            ReportingEvent reportingEvent)
        {
            // A dropped socket is reported with the same error attributes as a failed login.
            var sdpSocketDropped = new SdpSocketDropped()
            {
                AgentCommon = BuildAgentCommonAttributes(reportingEvent),
                Error = BuildError(reportingEvent),
            };

            YarkonReply reply = _grpcClient.SendSdpSocketDropped(sdpSocketDropped);
            return BuildSendResult(reply, "SdpSocketDropped", JsonConvert.SerializeObject(sdpSocketDropped));
        }

        protected string SendDeviceRegister(
            ReportingEvent reportingEvent)
        {
            // TenantTokenBased is copied from the event unchanged, here and in both registration
            // outcome events.
            var registerDevice = new DeviceRegister()
            {
                AgentCommon = BuildAgentCommonAttributes(reportingEvent),
                TenantTokenBased = reportingEvent.TenantTokenBased
            };

            YarkonReply reply = _grpcClient.SendDeviceRegister(registerDevice);
            return BuildSendResult(reply, "DeviceRegister", JsonConvert.SerializeObject(registerDevice));
        }

        protected string SendDeviceRegisterFailed(
            ReportingEvent reportingEvent)
        {
            var registerDeviceFailed = new DeviceRegisterFailed()
            {
                AgentCommon = BuildAgentCommonAttributes(reportingEvent),
                Error = BuildError(reportingEvent),
                TenantTokenBased = reportingEvent.TenantTokenBased
            };

            YarkonReply reply = _grpcClient.SendDeviceRegisterFailed(registerDeviceFailed);
            return BuildSendResult(reply, "DeviceRegisterFailed", JsonConvert.SerializeObject(registerDeviceFailed));
        }

        protected string SendDeviceRegisterSuccess(
            ReportingEvent reportingEvent)
        {
            var registerDeviceSuccess = new DeviceRegisterSuccess()
            {
                AgentCommon = BuildAgentCommonAttributes(reportingEvent),
                TenantTokenBased = reportingEvent.TenantTokenBased
            };

            YarkonReply reply = _grpcClient.SendDeviceRegisterSuccess(registerDeviceSuccess);
            return BuildSendResult(reply, "DeviceRegisterSuccess", JsonConvert.SerializeObject(registerDeviceSuccess));
        }

        protected string SendSystemAwake(
            ReportingEvent reportingEvent)
        {
            // Wake and sleep events carry only the agent attributes; the event time in those
            // attributes records when it happened.
            var systemAwake = new SystemAwake()
            {
                AgentCommon = BuildAgentCommonAttributes(reportingEvent),
            };

            YarkonReply reply = _grpcClient.SendSystemAwake(systemAwake);
            return BuildSendResult(reply, "SystemAwake", JsonConvert.SerializeObject(systemAwake));
        }

        protected string SendSettingsGeneralDisableNotifications(
            ReportingEvent reportingEvent)
        {
            // Like the other settings toggles, this message carries only the agent attributes, and
            // the message type alone records what changed.
            var settingsNotification = new SettingsGeneralDisableNotifications()
            {
                AgentCommon = BuildAgentCommonAttributes(reportingEvent),
            };

            YarkonReply reply = _grpcClient.SendSettingsDisableNotifications(settingsNotification);
            return BuildSendResult(reply, "SettingsGeneralDisableNotifications", JsonConvert.SerializeObject(settingsNotification));
        }

        protected string SendSettingsGeneralEnableNotifications(
            ReportingEvent reportingEvent)
        {
            var settingsNotification = new SettingsGeneralEnableNotifications()
            {
                AgentCommon = BuildAgentCommonAttributes(reportingEvent),
            };

            YarkonReply reply = _grpcClient.SendSettingsEnableNotifications(settingsNotification);
            return BuildSendResult(reply, "SettingsGeneralEnableNotifications", JsonConvert.SerializeObject(settingsNotification));
        }

        protected string SendSettingsNetworkDisableAlwaysOn(
            ReportingEvent reportingEvent)
        {
            var settingsDisableAlwaysOn = new SettingsNetworkDisableAlwaysOn()
            {
                AgentCommon = BuildAgentCommonAttributes(reportingEvent),
            };

            YarkonReply reply = _grpcClient.SendSettingsDisableAlwaysOn(settingsDisableAlwaysOn);
            return BuildSendResult(reply, "SettingsNetworkDisableAlwaysOn", JsonConvert.SerializeObject(settingsDisableAlwaysOn));
        }

        protected string SendSettingsNetworkEnableTrustedNetworks(
            ReportingEvent reportingEvent)
        {
            var settingsTrustedNetwork = new SettingsNetworkEnableTrustedNetworks()
            {
                AgentCommon = BuildAgentCommonAttributes(reportingEvent),
            };

            YarkonReply reply = _grpcClient.SendSettingsEnableTrustedNetworks(settingsTrustedNetwork);
            return BuildSendResult(reply, "SettingsNetworkEnableTrustedNetworks", JsonConvert.SerializeObject(settingsTrustedNetwork));
        }

        protected string SendSettingsNetworkTrustedNetworkAdded(
            ReportingEvent reportingEvent)
        {
            // The SSID comes from wifi_ssid and defaults to empty; removal below reads the same
            // key.
            var settingsTrustedNetwork = new SettingsNetworkTrustedNetworkAdded()
            {
                AgentCommon = BuildAgentCommonAttributes(reportingEvent),
                WifiSsid = GetSwgContextSafe(reportingEvent, "wifi_ssid", string.Empty),
            };

            YarkonReply reply = _grpcClient.SendTrustedNetworkAdded(settingsTrustedNetwork);
            return BuildSendResult(reply, "SettingsNetworkTrustedNetworkAdded", JsonConvert.SerializeObject(settingsTrustedNetwork));
        }

        protected string SendSettingsNetworkTrustedNetworkRemoved(
            ReportingEvent reportingEvent)
        {
            var settingsTrustedNetworkRemoved = new SettingsNetworkTrustedNetworkRemoved()
            {
                AgentCommon = BuildAgentCommonAttributes(reportingEvent),
                WifiSsid = GetSwgContextSafe(reportingEvent, "wifi_ssid", string.Empty),
            };

            YarkonReply reply = _grpcClient.SendTrustedNetworkRemoved(settingsTrustedNetworkRemoved);
            return BuildSendResult(reply, "SettingsNetworkTrustedNetworkRemoved", JsonConvert.SerializeObject(settingsTrustedNetworkRemoved));
        }

        protected string SendWorkspaceLogout(
            ReportingEvent reportingEvent)
        {
            var logout = new WorkspaceLogout()
            {
                AgentCommon = BuildAgentCommonAttributes(reportingEvent),
            };

            YarkonReply reply = _grpcClient.SendWorkspaceLogout(logout);
            return BuildSendResult(reply, "WorkspaceLogout", JsonConvert.SerializeObject(logout));
        }

        protected string SendSupportRunTroubleshootingStart(
            ReportingEvent reportingEvent)
        {
            // The three troubleshooting events share the agent attributes, and only the failed one
            // adds the error from the context.
            var runTSStart = new SupportSupportRunTroubleshootingStart()
            {
                AgentCommon = BuildAgentCommonAttributes(reportingEvent),
            };

            YarkonReply reply = _grpcClient.SendTroubleshootingStarted(runTSStart);
            return BuildSendResult(reply, "SupportSupportRunTroubleshootingStart", JsonConvert.SerializeObject(runTSStart));
        }

        protected string SendSupportRunTroubleshootingCompleted(
            ReportingEvent reportingEvent)
        {
            var runTSCompleted = new SupportSupportRunTroubleshootingCompleted()
            {
                AgentCommon = BuildAgentCommonAttributes(reportingEvent),
            };

            YarkonReply reply = _grpcClient.SendTroubleshootingCompleted(runTSCompleted);
            return BuildSendResult(reply, "SupportSupportRunTroubleshootingCompleted", JsonConvert.SerializeObject(runTSCompleted));
        }

        protected string SendSupportRunTroubleshootingFailed(
            ReportingEvent reportingEvent)
        {
            var runTSFailed = new SupportSupportRunTroubleshootingFailed()
            {
                AgentCommon = BuildAgentCommonAttributes(reportingEvent),
                Error = BuildError(reportingEvent),
            };

            YarkonReply reply = _grpcClient.SendTroubleshootingFailed(runTSFailed);
            return BuildSendResult(reply, "SupportSupportRunTroubleshootingFailed", JsonConvert.SerializeObject(runTSFailed));
        }

        protected string SendSupportUserGuidesEnter(
            ReportingEvent reportingEvent)
        {
            var userGuideEnter = new SupportUserGuidesEnter()
            {
                AgentCommon = BuildAgentCommonAttributes(reportingEvent),
            };

            YarkonReply reply = _grpcClient.SendUserGuidesEntered(userGuideEnter);
            return BuildSendResult(reply, "SupportUserGuidesEnter", JsonConvert.SerializeObject(userGuideEnter));
        }

        protected string SendMalwareInfectedPayload(
            ReportingEvent reportingEvent)
        {
            // Infection name and type default to "UNKNOWN". The malware block reuses URL
            // attributes and numeric parsing, so a bad urlCategory, process ID or payload size
            // makes this builder throw.
            var TrafficMalwareProtectionInfectedPayload = new TrafficMalwareProtectionInfectedPayload()
            {
                AgentCommon = BuildAgentCommonAttributes(reportingEvent),
                MalwareCommon = BuildMalwareCommonAttributes(reportingEvent),
                InfectionName = GetSwgContextSafe(reportingEvent, "infectionName", "UNKNOWN"),
                InfectionType = GetSwgContextSafe(reportingEvent, "infectionType", "UNKNOWN"),
            };

            YarkonReply reply = _grpcClient.SendMalwareInfected(TrafficMalwareProtectionInfectedPayload);
            return BuildSendResult(reply, "TrafficMalwareProtectionInfectedPayload", JsonConvert.SerializeObject(TrafficMalwareProtectionInfectedPayload));
        }

        protected string SendMalwareScanSkipped(
            ReportingEvent reportingEvent)
        {
            // The skip reason comes from skipReason, defaulting to "UNKNOWN", beside the same
            // malware attributes as an infected payload.
            var TrafficMalwareProtectionScanSkipped = new TrafficMalwareProtectionScanSkipped()
            {
                AgentCommon = BuildAgentCommonAttributes(reportingEvent),
                MalwareCommon = BuildMalwareCommonAttributes(reportingEvent),
                SkipReason = GetSwgContextSafe(reportingEvent, "skipReason", "UNKNOWN"),
            };

            YarkonReply reply = _grpcClient.SendMalwareScanSkipped(TrafficMalwareProtectionScanSkipped);
            return BuildSendResult(reply, "TrafficMalwareProtectionScanSkipped", JsonConvert.SerializeObject(TrafficMalwareProtectionScanSkipped));
        }

        protected string SendSettingsNetworkDisableWifiSecurity(
            ReportingEvent reportingEvent)
        {
            var settingsDisableWifiSecurity = new SettingsNetworkDisableWifiSecurity()
            {
                AgentCommon = BuildAgentCommonAttributes(reportingEvent),
            };

            YarkonReply reply = _grpcClient.SendSettingsDisableWifiSecurity(settingsDisableWifiSecurity);
            return BuildSendResult(reply, "SettingsNetworkDisableWifiSecurity", JsonConvert.SerializeObject(settingsDisableWifiSecurity));
        }

        protected string SendSettingsNetworkEnableWifiSecurity(
            ReportingEvent reportingEvent)
        {
            var settingsEnableWifiSecurity = new SettingsNetworkEnableWifiSecurity()
            {
                AgentCommon = BuildAgentCommonAttributes(reportingEvent),
            };

            YarkonReply reply = _grpcClient.SendSettingsEnableWifiSecurity(settingsEnableWifiSecurity);
            return BuildSendResult(reply, "SettingsNetworkEnableWifiSecurity", JsonConvert.SerializeObject(settingsEnableWifiSecurity));
        }

        protected string SendSettingsNetworkEnableAlwaysOn(
            ReportingEvent reportingEvent)
        {
            var settingsEnableAlwaysOn = new SettingsNetworkEnableAlwaysOn()
            {
                AgentCommon = BuildAgentCommonAttributes(reportingEvent),
            };

            YarkonReply reply = _grpcClient.SendSettingsEnableAlwaysOn(settingsEnableAlwaysOn);
            return BuildSendResult(reply, "SettingsNetworkEnableAlwaysOn", JsonConvert.SerializeObject(settingsEnableAlwaysOn));
        }

        protected string SendSettingsProtocolsVpnChanged(
            ReportingEvent reportingEvent)
        {
            // The previous selection is always sent as UndefinedProtocolType. Only the new
            // selection is read, from vpn_protocol; an absent key becomes "UNKNOWN", which also
            // maps to UndefinedProtocolType.
            var settingsProtocolsVpnChanged = new SettingsProtocolsVpnChanged()
            {
                AgentCommon = BuildAgentCommonAttributes(reportingEvent),
                PreviousVpnProtocolSelection = SettingsProtocolsVpnChanged.Types.SETTINGS_PROTOCOLS_OPTIONS.UndefinedProtocolType,
                SelectedVpnProtocolSelection = ParseVpnProtocolOption(GetSwgContextSafe(reportingEvent, "vpn_protocol", "UNKNOWN")),
            };

            YarkonReply reply = _grpcClient.SendSettingsVpnProtocolChanged(settingsProtocolsVpnChanged);
            return BuildSendResult(reply, "SettingsProtocolsVpnChanged", JsonConvert.SerializeObject(settingsProtocolsVpnChanged));
        }

        protected SettingsProtocolsVpnChanged.Types.SETTINGS_PROTOCOLS_OPTIONS ParseVpnProtocolOption(string protocol)
        {
            // Comparison ignores case, so "WireGuard" and "WIREGUARD" both map to Wireguard. The
            // literal "default" maps to Default, and any other text maps to UndefinedProtocolType.
            // A null argument throws NullReferenceException.
            switch (protocol.ToLowerInvariant())
            {
                case "ikev2":
                    return SettingsProtocolsVpnChanged.Types.SETTINGS_PROTOCOLS_OPTIONS.Ikev2;
                case "wireguard":
                    return SettingsProtocolsVpnChanged.Types.SETTINGS_PROTOCOLS_OPTIONS.Wireguard;
                case "openvpn":
                    return SettingsProtocolsVpnChanged.Types.SETTINGS_PROTOCOLS_OPTIONS.Openvpn;
                case "default":
                    return SettingsProtocolsVpnChanged.Types.SETTINGS_PROTOCOLS_OPTIONS.Default;
                default:
                    return SettingsProtocolsVpnChanged.Types.SETTINGS_PROTOCOLS_OPTIONS.UndefinedProtocolType;
            }
        }

        protected string SendSupportChatStart(
            ReportingEvent reportingEvent)
        {
            var supportStart = new SupportChatStart()
            {
                AgentCommon = BuildAgentCommonAttributes(reportingEvent),
            };

            YarkonReply reply = _grpcClient.SendSupportChatStarted(supportStart);
            return BuildSendResult(reply, "SupportChatStart", JsonConvert.SerializeObject(supportStart));
        }

        protected string SendNetworkDisconnectAppInitiated(
            ReportingEvent reportingEvent)
        {
            // An app-initiated disconnect carries the same network attributes as a user-initiated
            // one.
            var networkDisconnectAppInitiated = new NetworkDisconnectAppInitiated()
            {
                AgentCommon = BuildAgentCommonAttributes(reportingEvent),
                Network = BuildNetwork(reportingEvent),
            };

            YarkonReply reply = _grpcClient.SendNetworkDisconnectAppInitiated(networkDisconnectAppInitiated);
            return BuildSendResult(reply, "NetworkDisconnectAppInitiated", JsonConvert.SerializeObject(networkDisconnectAppInitiated));
        }

        protected string SendSystemSleep(
           ReportingEvent reportingEvent)
        {
            var systemSleep = new SystemSleep()
            {
                AgentCommon = BuildAgentCommonAttributes(reportingEvent),
            };

            YarkonReply reply = _grpcClient.SendSystemSleep(systemSleep);
            return BuildSendResult(reply, "SystemSleep", JsonConvert.SerializeObject(systemSleep));
        }

        protected string SendWorkspaceLaunch(
            ReportingEvent reportingEvent)
        {
            var workspaceLaunch = new WorkspaceLaunch()
            {
                AgentCommon = BuildAgentCommonAttributes(reportingEvent),
            };

            YarkonReply reply = _grpcClient.SendWorkspaceLaunch(workspaceLaunch);
            return BuildSendResult(reply, "WorkspaceLaunch", JsonConvert.SerializeObject(workspaceLaunch));
        }

        protected string SendSettingsGeneralDisableConnectOnLaunch(
            ReportingEvent reportingEvent)
        {
            var settingsGeneralDisableConnectOnLaunch = new SettingsGeneralDisableConnectOnLaunch()
            {
                AgentCommon = BuildAgentCommonAttributes(reportingEvent),
            };

            YarkonReply reply = _grpcClient.SendSettingsDisableConnectOnLaunch(settingsGeneralDisableConnectOnLaunch);
            return BuildSendResult(reply, "SettingsGeneralDisableConnectOnLaunch", JsonConvert.SerializeObject(settingsGeneralDisableConnectOnLaunch));
        }

        protected string SendSettingsGeneralEnableConnectOnLaunch(
            ReportingEvent reportingEvent)
        {
            var settingsGeneralEnableConnectOnLaunch = new SettingsGeneralEnableConnectOnLaunch()
            {
                AgentCommon = BuildAgentCommonAttributes(reportingEvent),
            };

            YarkonReply reply = _grpcClient.SendSettingsEnableConnectOnLaunch(settingsGeneralEnableConnectOnLaunch);
            return BuildSendResult(reply, "SettingsGeneralEnableConnectOnLaunch", JsonConvert.SerializeObject(settingsGeneralEnableConnectOnLaunch));
        }

        protected string SendSettingsNetworkDisableTrustedNetworks(
            ReportingEvent reportingEvent)
        {
            var settingsNetworkDisableTrustedNetworks = new SettingsNetworkDisableTrustedNetworks()
            {
                AgentCommon = BuildAgentCommonAttributes(reportingEvent),
            };

            YarkonReply reply = _grpcClient.SendSettingsDisableTrustedNetworks(settingsNetworkDisableTrustedNetworks);
            return BuildSendResult(reply, "SettingsNetworkDisableTrustedNetworks", JsonConvert.SerializeObject(settingsNetworkDisableTrustedNetworks));
        }

        protected string SendSettingsGeneralCheckForUpdates(
            ReportingEvent reportingEvent)
        {
            var settingsGeneralCheckForUpdates = new SettingsGeneralCheckForUpdates()
            {
                AgentCommon = BuildAgentCommonAttributes(reportingEvent)
            };

            YarkonReply reply = _grpcClient.SendSettingsCheckForUpdates(settingsGeneralCheckForUpdates);
            return BuildSendResult(reply, "SettingsGeneralCheckForUpdates", JsonConvert.SerializeObject(settingsGeneralCheckForUpdates));
        }

        protected string SendWorkspaceWebAuthSuccess(
            ReportingEvent reportingEvent)
        {
            // Completion of web authentication carries only the agent attributes.
            var workspaceWebAuthSuccess = new WorkspaceWebAuthSuccess()
            {
                AgentCommon = BuildAgentCommonAttributes(reportingEvent),
            };

            YarkonReply reply = _grpcClient.SendWorkspaceWebAuthSuccess(workspaceWebAuthSuccess);
            return BuildSendResult(reply, "WorkspaceWebAuthSuccess", JsonConvert.SerializeObject(workspaceWebAuthSuccess));
        }

        /// <summary>
        /// Copies every context entry through ToProtoValue without any schema, so no key is dropped
        /// and nothing is validated. The result is labelled with the event name, or BiGeneralEvent
        /// when the name is empty.
        /// </summary>
        protected string SendBiGeneralEvent(
            ReportingEvent reportingEvent)
        {
            var yarkonEvent = new BiGeneralEvent()
            {
                AgentCommon = BuildAgentCommonAttributes(reportingEvent),
                EventType = reportingEvent.EventName,

            };

            foreach (var kvp in reportingEvent.Context)
            {
                yarkonEvent.Fields.Add(kvp.Key, ToProtoValue(kvp.Value));
            }

            YarkonReply reply = _grpcClient.SendBiGeneralEvent(yarkonEvent);
            return BuildSendResult(reply, !string.IsNullOrEmpty(reportingEvent.EventName) ? reportingEvent.EventName : "BiGeneralEvent", JsonConvert.SerializeObject(yarkonEvent));
        }

        /// <summary>
        /// Strings stay strings. A sequence of strings becomes a list in which null entries turn
        /// into empty strings. Anything else becomes its ToString text, and null becomes an empty
        /// string. For example, 42 gives "42", true gives "True", and {"a", null} gives ["a", ""],
        /// so numbers and booleans arrive as text rather than typed values.
        /// </summary>
        internal static Value ToProtoValue(object value)
        {
            if (value is string strValue)
            {
                return new Value { StringValue = strValue };
            }

            if (value is IEnumerable<string> strings)
            {
                var listValue = new ListValue();
                foreach (var entry in strings)
                {
                    listValue.Values.Add(new Value { StringValue = entry ?? string.Empty });
                }

                return new Value { ListValue = listValue };
            }

            return Value.ForString(value?.ToString() ?? string.Empty);
        }

        protected string SendDeviceDpcFailed(
            ReportingEvent reportingEvent)
        {
            // A failed device policy step carries the error code and message from the context.
            var deviceDpcFailedEvent = new DeviceDpcFailed()
            {
                AgentCommon = BuildAgentCommonAttributes(reportingEvent),
                Error = BuildError(reportingEvent),
                
            };

            YarkonReply reply = _grpcClient.SendDeviceDpcFailed(deviceDpcFailedEvent);
            return BuildSendResult(reply, "DeviceDpcFailed", JsonConvert.SerializeObject(deviceDpcFailedEvent));
        }

        /// <summary>
        /// The result is true only when NJsonSchema reports no errors. failReasons holds one text
        /// per error and is an empty list on success.
        /// </summary>
        protected bool ValidateAgainstSchema(string Json, JsonSchema schema, out IList<string> failReasons)
        {
            ICollection<ValidationError> errors = schema.Validate(Json);
            failReasons = errors.Select(e => e.ToString()).ToList();

            return errors.Count == 0;

        }
        private string LoadSchemaJson(string eventName, string version)
        {
            // Resource names cannot use '|', so it becomes '_' before matching.
            string modifiedEventName = eventName.Replace('|', '_');

            try
            {
                var assembly = Assembly.GetExecutingAssembly();
                // Matches by pattern rather than exact name: the resource must contain
                // "json_schemas" and end, ignoring case, with "_<version>.<name>.json". For
                // agent|dpc|execute-policy|failed at 1_0_1, that ending is
                // "_1_0_1.agent_dpc_execute-policy_failed.json".
                List<string> matches = assembly.GetManifestResourceNames()
                    .Where(resource => resource.Contains("json_schemas") &&
                                       resource.EndsWith($"_{version}.{modifiedEventName}.json", StringComparison.OrdinalIgnoreCase))
                    .ToList();

                if (matches.Count == 0)
                {
                    ReporterLogger.Error("No schema resource found for event: " + eventName + ", version: " + version);
                    throw new FileNotFoundException($"Resource not found for event '{eventName}' version '{version}'");
                }

                if (matches.Count > 1)
                {
                    // With several matches, the first in manifest order is used, and all of them
                    // are listed in the warning.
                    ReporterLogger.Warn($"Multiple schema resources found for event: {eventName}, version: {version}. Using first match: {matches.First()} All matches: {string.Join(", ", matches)}");
                }

                string resourceName = matches.First();
                using (Stream stream = assembly.GetManifestResourceStream(resourceName))
                {
                    if (stream == null)
                    {
                        ReporterLogger.Error("Resource stream is null for: " + resourceName);
                        throw new FileNotFoundException("Resource stream not found: " + resourceName);
                    }

                    using (var reader = new StreamReader(stream))
                    {
                        return reader.ReadToEnd();
                    }
                }
            }
            catch (Exception ex)
            {
                // Every failure, including the not-found cases thrown above, is logged here with
                // the event and version and then rethrown unchanged.
                ReporterLogger.Error(ex, $"Error decoding resource for event '{eventName}' version '{version}'");
                throw;
            }
        }

        /// <summary>
        /// Converts one context value by the type its property declares in the schema. A key the
        /// schema does not define is logged and returns false, so the caller leaves it out of the
        /// event.
        /// </summary>
        protected bool TryConvertField(
            string key,
            object value,
            JsonSchema schema,
            out Value convertedValue)
        {
            convertedValue = new Value();

            if (schema.Properties.TryGetValue(key, out var propertySchema))
            {
                // The type name is lower-cased to match the cases below; any text outside them
                // goes to the default branch.
                var type = propertySchema.Type.ToString().ToLower();
                switch (type)
                {
                    case "string":
                        // The value must be non-null here, since ToString is called on it.
                        convertedValue.StringValue = value.ToString();
                        return true;

                    case "number":
                        // Converted rather than unboxed, so an int or a long held under a "number"
                        // property is accepted too.
                        convertedValue.NumberValue = Convert.ToDouble(value);
                        return true;

                    case "integer":
                        // This is an unboxing cast, so only a boxed int passes. A long, a double
                        // or numeric text throws InvalidCastException out of the send.
                        convertedValue.NumberValue = (int)value;
                        return true;

                    case "boolean":
                        // Also an unboxing cast, so the value must be a boxed bool.
                        convertedValue.BoolValue = (bool)value;
                        return true;

                    case "object":
                        // Only a Dictionary<string, object> converts. Any other shape returns
                        // false, and the whole field is left out.
                        if (!(value is Dictionary<string, object> nestedDict))
                        {
                            return false;
                        }

                        var nestedStruct = new Struct();

                        foreach (var nested in nestedDict)
                        {
                            // Recursion passes the property's own schema, so nested keys are
                            // looked up among its properties. Nested keys it does not define are
                            // dropped with a warning, and the rest are kept.
                            if (TryConvertField(
                                    nested.Key,
                                    nested.Value,
                                    propertySchema,
                                    out var nestedValue))
                            {
                                nestedStruct.Fields.Add(nested.Key, nestedValue);
                            }
                        }

                        convertedValue.StructValue = nestedStruct;
                        return true;

                    default:
                        // An unlisted type still counts as converted and is sent as a protobuf
                        // null, so the value itself is discarded.
                        convertedValue.NullValue = NullValue.NullValue;
                        return true;
                }
                
            }

            ReporterLogger.Warn($"Field '{key}' is not defined in the schema.");
            return false;
        }
        /// <param name="version">schema version the event should be built with.</param>
        private string SendBiGeneralEvent(
            ReportingEvent reportingEvent,
            string version)
        {
            // The schema is loaded and parsed on every call, blocking on the asynchronous parser.
            // A missing resource throws before anything is sent.
            string eventName = reportingEvent.EventName;

            JsonSchema schema = JsonSchema.FromJsonAsync(LoadSchemaJson(eventName, version)).GetAwaiter().GetResult();

            // Validation runs at most once per ReportingEvent object. The flag is set before any
            // error event goes out, so a retry of the same event goes straight to the main send,
            // even if sending the error event threw.
            if (!reportingEvent.SchemaValidationAttempted)
            {

                // Validation runs on the JSON form of the whole context dictionary, not on the
                // converted fields.
                string jsonObject = JsonConvert.SerializeObject(reportingEvent.Context);

                var schemaValidate = ValidateAgainstSchema(jsonObject, schema, out var validationErrors);
                reportingEvent.SchemaValidationAttempted = true;
                if (!schemaValidate)
                {
                    ReporterLogger.Error(
                        $"Event validation failed for event: {eventName}.\n" +
                        $"Validation failed because of a mismatch between the event fields and the schema properties. Event fields: {jsonObject}.\n" +
                        $"Failure reasons: {string.Join(", ", validationErrors)}."
                        );
                    // A failed validation sends a separate error event listing the reasons, then
                    // still sends the main event below.
                    BiGeneralErrorEvent(reportingEvent, validationErrors);
                }
            }

            BiGeneralEvent yarkonEvent = new BiGeneralEvent()
            {
                AgentCommon = BuildAgentCommonAttributes(reportingEvent),
                EventType = eventName,
            };

            // Only entries that TryConvertField accepts are added. Undefined keys and object
            // values of the wrong shape are left out of the sent event, with only a warning in the
            // log.
            foreach (var contextEntry in reportingEvent.Context)
            {
                if (TryConvertField(contextEntry.Key, contextEntry.Value, schema, out var convertedValue))
                {
                    yarkonEvent.Fields.Add(contextEntry.Key, convertedValue);
                }
            }

            YarkonReply reply = _grpcClient.SendBiGeneralEvent(yarkonEvent);
            return BuildSendResult(reply, !string.IsNullOrEmpty(eventName) ? eventName : "BiGeneralEvent", JsonConvert.SerializeObject(yarkonEvent));
        }

        private string BiGeneralErrorEvent(
           ReportingEvent reportingEvent,
           IList<string> validationErrors)
        {
            // Carries the agent attributes, the original event name and one field,
            // ValidationErrors. That field joins every reason with ", ", so reasons r1 and r2 give
            // "r1, r2".
            var yarkonEvent = new BiGeneralErrorEvent()
            {
                AgentCommon = BuildAgentCommonAttributes(reportingEvent),
                EventType = reportingEvent.EventName,

            };

            Dictionary<string, Value> fields = new Dictionary<string, Value>
                {
                    {"ValidationErrors", Value.ForString(string.Join(", ", validationErrors)) }
                };
            yarkonEvent.Fields.Add(fields);

            YarkonReply reply = _grpcClient.SendBiGeneralErrorEvent(yarkonEvent);
            return BuildSendResult(reply, !string.IsNullOrEmpty(reportingEvent.EventName) ? reportingEvent.EventName : "BiGeneralErrorEvent", JsonConvert.SerializeObject(yarkonEvent));
        }

        private string CheckHealthLowPort(
            ReportingEvent reportingEvent)
        {
            // An empty HealthCheckRequest asks about the server as a whole under the gRPC health
            // checking protocol.
            var request = new HealthCheckRequest();

            try
            {
                // The publisher's own CheckHealth is called with its call options, so the deadline
                // comes from GetCallOptions.
                var response = _grpcClient.CheckHealth(request, _grpcClient.GetCallOptions());

                HandleHealthCheckResponse(response, "HealthCheck_443", JsonConvert.SerializeObject(request));

                // Returns the name of an OperationResult value rather than a message summary:
                // Success for Serving, and Error for any other status.
                if (response.Status == HealthCheckResponse.Types.ServingStatus.Serving)
                {
                    ReporterLogger.Info("Health check (low port) received successfully");
                    return OperationResult.Success.ToString();
                }
                else
                {
                    ReporterLogger.Info($"Health check (low port) failed with status: {response.Status}");
                    return OperationResult.Error.ToString();
                }
            }
            catch (RpcException ex) when (ex.StatusCode == StatusCode.DeadlineExceeded)
            {
                ReporterLogger.Warn("Health check (low port) timed out. Possible public network restriction.");
                return OperationResult.Timeout.ToString();
            }
            catch (RpcException ex)
            {
                ReporterLogger.Warn(ex, "gRPC error during health check (low port).");
                return OperationResult.Error.ToString();
            }
        }

        private string CheckHealthHighPort(
            ReportingEvent reportingEvent)
        {
            var request = new HealthCheckRequest();

            try
            {
                // Same result mapping as the 443 check, but the call goes through the health
                // client the publisher exposes.
                var response = _grpcClient.GetHealthClient().Check(request, _grpcClient.GetCallOptions());

                HandleHealthCheckResponse(response, "HealthCheck", JsonConvert.SerializeObject(request));

                if (response.Status == HealthCheckResponse.Types.ServingStatus.Serving)
                {
                    ReporterLogger.Info("Health check (high port) received successfully");
                    return OperationResult.Success.ToString();
                }
                else
                {
                    ReporterLogger.Info($"Health check (high port) failed with status: {response.Status}");
                    return OperationResult.Error.ToString();
                }
            }
            catch (RpcException ex) when (ex.StatusCode == StatusCode.DeadlineExceeded)
            {
                ReporterLogger.Warn("Health check (high port) timed out. Possible public network restriction.");
                return OperationResult.Timeout.ToString();
            }
            catch (RpcException ex)
            {
                ReporterLogger.Warn(ex, "gRPC error during health check (high port).");
                return OperationResult.Error.ToString();
            }
        }
    }
}
