using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Threading;
using System.Collections.Concurrent;
using System.IO;
using System.Text;

namespace EventReporting
{
    using DorlaTor.Core;
    using DorlaTor.Core.EventReporter;
    using DorlaTor.Core.Ipc.Model;
    using DorlaTor.Core.Vpn;
    using TimeZoneConverter;
    using Com.EVBEZO.Yarkon.Agent.Common;
    using Com.EVBEZO.Yarkon.Agent.Events;
    using Com.EVBEZO.Yarkon.Common;
    using Com.EVBEZO.Yarkon.Agent.Health;
    using Grpc.Core;
    using System.Net.Http.Headers;
    using Google.Protobuf.WellKnownTypes;
    using Google.Protobuf.Reflection;
    using Google.Protobuf;
    using Newtonsoft.Json.Schema;
    using Newtonsoft.Json.Linq;
    using Newtonsoft.Json;
    using System.Reflection.Emit;

    /// <summary>
    /// Public entry points are ReportEvent and the state setters; the builder and Report methods
    /// are protected, so a subclass can reuse them while all sends still pass through the
    /// overridden SendEvent.
    /// </summary>
    public class YarkonEventReporter : HealthChecker
    {
        /// <summary>
        /// Chooses the send path in SendEvent. Only the value "snowplow" posts the event JSON over
        /// HTTP; with "yarkon", every event goes through RouteEvent and the gRPC client under
        /// _sendLock.
        /// </summary>
        private const string EventBackend = "yarkon";

        /// <summary>
        /// Guards _publicIp. Many readers building messages may hold it at once, while SetPublicIp
        /// waits for exclusive access.
        /// </summary>
        private readonly ReaderWriterLockSlim _publicIpLock;
        /// <summary>
        /// Guards _vpnConnectionState in the same way: concurrent reads while building messages,
        /// exclusive access while SetVpnState writes.
        /// </summary>
        private readonly ReaderWriterLockSlim _vpnStateLock;
        /// <summary>
        /// Held by SendEvent around RouteEvent, so only one routed send, health check or schema
        /// lookup runs at a time per instance.
        /// </summary>
        private readonly object _sendLock;

        /// <summary>
        /// Assigned once in the constructor and rejected there if null, so every Report method can
        /// call it without a null check.
        /// </summary>
        private AgentServiceClient _agentServiceClient;
        /// <summary>
        /// Created per instance and read only by GetSourceIp, which uses its RJXUlK5XWQ() result as
        /// a network interface index.
        /// </summary>
        private readonly FirewallRuleSet _firewallRules;
        private string _publicIp;
        /// <summary>
        /// Holds the enum's default value until SetVpnState is called; only the Connected value
        /// makes IsVpnConnected return true.
        /// </summary>
        private VPNConnectionState _vpnConnectionState;

        /// <summary>
        /// Reads under the shared lock, so it runs alongside other readers but waits while
        /// SetPublicIp holds the write lock. The finally block releases the lock on every exit
        /// path.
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

        /// <summary>
        /// Same read-lock pattern as GetPublicIp, so a state read during message building never
        /// sees a write that is in progress.
        /// </summary>
        public VPNConnectionState GetVpnState()
        {
            _vpnStateLock.EnterReadLock();
            try
            {
                return _vpnConnectionState;
            }
            finally
            {
                _vpnStateLock.ExitReadLock();
            }
        }

        /// <summary>
        /// Takes the write lock, which blocks until all current readers finish; IsVpnConnected then
        /// sees the new state on the next message built.
        /// </summary>
        public void SetVpnState(VPNConnectionState state)
        {
            _vpnStateLock.EnterWriteLock();
            try
            {
                _vpnConnectionState = state;
            }
            finally
            {
                _vpnStateLock.ExitWriteLock();
            }
        }

        /// <summary>
        /// Creates all three locks before calling SetPublicIp, because SetPublicIp enters
        /// _publicIpLock; moving that call above the lock creation would throw a
        /// NullReferenceException. A null client throws ArgumentNullException here rather than on
        /// the first send.
        /// </summary>
        public YarkonEventReporter(AgentServiceClient yarkonAgentServiceClient) : base("yarkon")
        {
            _publicIpLock = new ReaderWriterLockSlim();
            _vpnStateLock = new ReaderWriterLockSlim();
            _sendLock = new object();
            _firewallRules = new FirewallRuleSet();

            _agentServiceClient = yarkonAgentServiceClient ?? throw new ArgumentNullException(nameof(yarkonAgentServiceClient));
            SetPublicIp(string.Empty);
        }

        /// <summary>
        /// Either creates a profile from both values at once or merges non-empty values into the
        /// existing one, so a caller can pass only the IDs it knows.
        /// </summary>
        public void UpdateUserProfile(string tenantId, string userId, string extra)
        {
            // When either ID is missing, both values are logged with the current call stack, so
            // the caller that supplied the empty value can be found from the log.
            if (string.IsNullOrEmpty(tenantId) || string.IsNullOrEmpty(userId))
            {
                pcDjnngoxvY.Info($"Getting UserID --> {userId}{Environment.NewLine}Callstack: {Environment.StackTrace}");
                pcDjnngoxvY.Info($"Getting TenantID --> {tenantId}{Environment.NewLine}Callstack: {Environment.StackTrace}");
            }

            // When PgLjntgZLjH() returns null, a new UserProfile built from both values, empty
            // ones included, is passed to SpbjnPDg1Eq and nothing else is updated.
            if (PgLjntgZLjH() == null)
            {
                SpbjnPDg1Eq(new UserProfile(tenantId, userId));
                pcDjnngoxvY.Debug("Created new UserProfile with TenantId: " + tenantId + ", UserId: " + userId);
            }
            else
            {
                // On this branch only non-empty values are forwarded, so empty input never clears
                // a field. For example, existing tenant "t1" and user "u1" with input ("", "u2")
                // leave the tenant as "t1" and set the user to "u2".
                if (!string.IsNullOrEmpty(tenantId))
                    UpdateTenantId(tenantId);
                if (!string.IsNullOrEmpty(userId))
                    UpdateUserId(userId);
            }
        }

        /// <summary>
        /// If PgLjntgZLjH() returns null, a profile carrying this tenantId is passed to SpbjnPDg1Eq
        /// before the empty check, so even an empty tenantId leads to a new profile; after that,
        /// empty input returns without assigning.
        /// </summary>
        public void UpdateTenantId(string tenantId)
        {
            if (PgLjntgZLjH() == null)
            { 
                SpbjnPDg1Eq(new UserProfile() { TenantId = tenantId }); 
            }

            if (string.IsNullOrEmpty(tenantId))
            {
                pcDjnngoxvY.Debug("Skipping TenantId update - value is null or empty");
                return;
            }

            PgLjntgZLjH().TenantId = tenantId;
            pcDjnngoxvY.Debug("Updated with TenantId: " + PgLjntgZLjH().TenantId);
        }

        /// <summary>
        /// Unlike UpdateTenantId this has no empty guard, so a direct call with null or empty
        /// overwrites UserID; UpdateUserProfile only calls it with a non-empty value.
        /// </summary>
        public void UpdateUserId(string userId)
        {
            if (PgLjntgZLjH() == null)
            { 
                SpbjnPDg1Eq(new UserProfile() { UserID = userId }); 
            }
            PgLjntgZLjH().UserID = userId;
            pcDjnngoxvY.Debug("Updated with UserID: " + PgLjntgZLjH().UserID);
        }

        /// <summary>
        /// Virtual so a subclass can intercept events; the base version goes through SendEvent, so
        /// the send lock and the RpcException wrapping apply.
        /// </summary>
        public virtual string ReportEvent(ReportingEvent reportingEvent)
        {
            return SendEvent(reportingEvent);
        }

        /// <summary>
        /// Forwards to the client's DkajevKAqUF; no field of this class changes.
        /// </summary>
        public void ResetAgentClient()
        {
            _agentServiceClient.DkajevKAqUF();
        }

        /// <summary>
        /// Returns the entry's ToString() only when the event, its Context, the key and the value
        /// are all non-null; otherwise the caller's default. For example, Context {"ruleId": 42}
        /// gives "42", and a missing or null "ruleId" gives the default passed in, such as
        /// "UNKNOWN".
        /// </summary>
        private string GetContextValue(ReportingEvent reportingEvent, string key, string defaultValue)
        {
            if (reportingEvent != null && reportingEvent.Context != null && reportingEvent.Context.ContainsKey(key) && reportingEvent.Context[key] != null)
            {
                return reportingEvent.Context[key].ToString();
            }
            return defaultValue;
        }

        /// <summary>
        /// Combines the URL attributes with the rule id, rule name and SWG action from Context,
        /// each defaulting to "UNKNOWN"; used by both the URL block and URL warn events.
        /// </summary>
        protected SWGCommonAttributes BuildSwgCommonAttributes(ReportingEvent reportingEvent)
        {
            return new SWGCommonAttributes
            {
                UrlAttributes = BuildUrlAttributes(reportingEvent),
                RuleId = GetContextValue(reportingEvent, "ruleId", "UNKNOWN"),
                RuleName = GetContextValue(reportingEvent, "ruleName", "UNKNOWN"),
                SwgAction = GetContextValue(reportingEvent, "swgAction", "UNKNOWN")
            };
        }
        /// <summary>
        /// Reads destinationIp, domainName, originalFullURL, url and urlParameters, each defaulting
        /// to "UNKNOWN". The category list stays empty unless Context has a non-null urlCategory.
        /// </summary>
        protected UrlAttributes BuildUrlAttributes(ReportingEvent reportingEvent)
        {
            
            var attributes = new UrlAttributes
            {
                IpAddress = GetContextValue(reportingEvent, "destinationIp", "UNKNOWN"),
                DomainName = GetContextValue(reportingEvent, "domainName", "UNKNOWN"),
                OriginalFullUrl = GetContextValue(reportingEvent, "originalFullURL", "UNKNOWN"),
                Url = GetContextValue(reportingEvent, "url", "UNKNOWN"),
                UrlParameters = GetContextValue(reportingEvent, "urlParameters", "UNKNOWN")
            };

            // Each element of urlCategory is converted with ToString and int.Parse, so ["12", 40]
            // gives categories 12 and 40. A non-numeric element throws FormatException, and a
            // value that is not enumerable throws InvalidCastException. A plain string is itself
            // enumerable, so "12" gives categories 1 and 2.
            if (reportingEvent != null && reportingEvent.Context.ContainsKey("urlCategory") && reportingEvent.Context["urlCategory"] != null)
            {
                foreach (var category in (System.Collections.IEnumerable)reportingEvent.Context["urlCategory"])
                {
                    attributes.UrlCategory.Add(int.Parse(category.ToString()));
                }
            }

            return attributes;
        }

        /// <summary>
        /// Built fresh for every message, so each send gets its own UniqueEventId from a new Guid.
        /// Most event fields fall back to "UNKNOWN" when null or empty; LocalIp comes from
        /// GetSourceIp, HomeRouterPublicIp from the locked public IP, and VpnConnected from the
        /// locked VPN state.
        /// </summary>
        protected AgentCommonAttributes BuildAgentCommonAttributes(ReportingEvent reportingEvent)
        {
            // EventTime is converted to UTC first because Timestamp.FromDateTime accepts only
            // DateTimeKind.Utc and throws otherwise. Both time zone fields map the Windows zone id
            // to an IANA name with TimeZoneConverter using the "001" territory, for example
            // "Pacific Standard Time" to "America/Los_Angeles". AppVersion is the executing
            // assembly's four-part version.
            var o = new AgentCommonAttributes
            {
                Common = new CommonAttributes
                {
                    UniqueEventId = Guid.NewGuid().ToString(),
                    EventTime = Google.Protobuf.WellKnownTypes.Timestamp.FromDateTime(reportingEvent.EventTime.ToUniversalTime()),
                    TimeZone = TZConvert.WindowsToIana(TimeZoneInfo.Local.Id, "001"),
                    Environment = !string.IsNullOrEmpty(reportingEvent.EnvironmentName) ? reportingEvent.EnvironmentName : "UNKNOWN",
                    Producer = PRODUCER.Yarkon,
                    EventType = !string.IsNullOrEmpty(reportingEvent.EventName) ? reportingEvent.EventName : "UNKNOWN"
                },
                Action = !string.IsNullOrEmpty(reportingEvent.EventAction) ? reportingEvent.EventAction : "UNKNOWN",
                TenantId = !string.IsNullOrEmpty(reportingEvent.TenantId) ? reportingEvent.TenantId : "UNKNOWN",
                UserId = !string.IsNullOrEmpty(reportingEvent.UserId) ? reportingEvent.UserId : "UNKNOWN",
                UserType = UserType.EndUser,
                DeviceId = !string.IsNullOrEmpty(reportingEvent.DeviceId) ? reportingEvent.DeviceId : "UNKNOWN",
                AppVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString(),
                DeviceType = DeviceType.Windows,
                Os = "win",
                OsVersion = Environment.OSVersion.Version != null ? Environment.OSVersion.Version.ToString() : "UNKNOWN",
                ClientTimeZone = TZConvert.WindowsToIana(TimeZoneInfo.Local.Id, "001"),
                LocalIp = GetSourceIp(reportingEvent, "sourceIp", "0.0.0.0"),
                HomeRouterPublicIp = !string.IsNullOrEmpty(GetPublicIp()) ? GetPublicIp() : "0.0.0.0",
                SessionId = !string.IsNullOrEmpty(reportingEvent.SessionId) ? reportingEvent.SessionId : "UNKNOWN",
                VpnConnected = IsVpnConnected()
            };

            return o;
        }

        /// <summary>
        /// True only for VPNConnectionState.Connected; every other state, including the default
        /// held before SetVpnState, reports false.
        /// </summary>
        protected bool IsVpnConnected()
        {
            return GetVpnState() == VPNConnectionState.Connected;
        }

        protected string GetSourceIp(ReportingEvent reportingEvent, string key, string defaultIp)
        {
            try
            {
                // Get event-specific IP
                string ip = GetContextValue(reportingEvent, "sourceIp", "0.0.0.0");

                // If no IP in the event, get current interface IP
                int currentInterface = _firewallRules.RJXUlK5XWQ();
                if (ip == "0.0.0.0" && currentInterface > 0)
                {
                    string interfaceIp = NetworkInterfaceHelper.GetIpv4Address(NetworkInterfaceHelper.GetInterfaceByIndex(currentInterface))?.ToString();
                    if (!string.IsNullOrEmpty(interfaceIp))
                    {
                        ip = interfaceIp;
                    }
                }

                return ip;
            }
            catch
            {
                // Covers failures from the firewall rule call and the interface helpers alike,
                // returning the same placeholder a missing address would give.
                return "0.0.0.0";
            }
        }

        /// <summary>
        /// Reads the "networkID" key (capital ID) and "networkName", both defaulting to "UNKNOWN";
        /// used by the choose, connect and disconnect events and by ping.
        /// </summary>
        protected Com.EVBEZO.Yarkon.Agent.Common.Network BuildNetworkAttributes(ReportingEvent reportingEvent)
        {
            return new Com.EVBEZO.Yarkon.Agent.Common.Network
            {
                NetworkId = GetContextValue(reportingEvent, "networkID", "UNKNOWN"),
                NetworkName = GetContextValue(reportingEvent, "networkName", "UNKNOWN")
            };
        }

        /// <summary>
        /// Process id and payload size are parsed from text. "4321" gives process id 4321, and a
        /// missing key gives 0; a negative text such as "-1" makes uint.Parse throw
        /// OverflowException. Payload size "2048" gives 2048, and a missing key gives -1. MimeType
        /// defaults to an empty string, not "UNKNOWN".
        /// </summary>
        protected Com.EVBEZO.Yarkon.Agent.Common.MalwareCommonAttributes BuildMalwareCommonAttributes(ReportingEvent reportingEvent)
        {
            return new Com.EVBEZO.Yarkon.Agent.Common.MalwareCommonAttributes
            {
                UrlAttributes = BuildUrlAttributes(reportingEvent),
                SourceApplicationName = GetContextValue(reportingEvent, "sourceApplicationName", "UNKNOWN"),
                SourceApplicationProcessId = (uint)(reportingEvent != null && reportingEvent.Context != null && reportingEvent.Context.ContainsKey("sourceApplicationProcessId") && reportingEvent.Context["sourceApplicationProcessId"] != null
                    ? (int)uint.Parse(reportingEvent.Context?["sourceApplicationProcessId"].ToString())
                    : 0),
                PayloadSizeBytes = reportingEvent != null && reportingEvent.Context != null && reportingEvent.Context.ContainsKey("payloadSize") && reportingEvent.Context["payloadSize"] != null
                    ? long.Parse(reportingEvent.Context?["payloadSize"].ToString())
                    : -1,
                MimeType = GetContextValue(reportingEvent, "mimeType", string.Empty),
                FileName = GetContextValue(reportingEvent, "fileName", "UNKNOWN")
            };
        }

        protected VpnAttributes BuildVpnAttributes(ReportingEvent reportingEvent)
        {
            return new VpnAttributes
            {
                Protocol = ParseVpnProtocol(GetContextValue(reportingEvent, "vpn_protocol", "0")),
                VpnPeerIp = "0.0.0.0",
                GwInternalIp = GetContextValue(reportingEvent, "gateway_internal_ip", "0.0.0.0"),
                PublicIp = GetContextValue(reportingEvent, "public_ip", "0.0.0.0")
            };
        }

        /// <summary>
        /// Maps the digit codes "1", "2" and "3"; any other text, including "0", names such as
        /// "openvpn", or an empty string, gives UnknownProtocol. For example, "2" gives OpenVpn.
        /// </summary>
        public VPN_PROTOCOL_TYPE ParseVpnProtocol(string input)
        {
            switch (input)
            {
                case "1":
                    return VPN_PROTOCOL_TYPE.IkeV2IpsecMs;
                case "2":
                    return VPN_PROTOCOL_TYPE.OpenVpn;
                case "3":
                    return VPN_PROTOCOL_TYPE.Wireguard;
                default:
                    return VPN_PROTOCOL_TYPE.UnknownProtocol;
            }
        }

        /// <summary>
        /// Reads error_code into ErrorType and error_message into ErrorMessage, both defaulting to
        /// "UNKNOWN"; shared by the failure events.
        /// </summary>
        protected Error BuildErrorAttributes(ReportingEvent reportingEvent)
        {
            return new Error
            {
                ErrorType = GetContextValue(reportingEvent, "error_code", "UNKNOWN"),
                ErrorMessage = GetContextValue(reportingEvent, "error_message", "UNKNOWN")
            };
        }

        /// <summary>
        /// Any status other than Serving gives a failure line naming the status, for example
        /// "HealthCheck event receive failed: NotServing"; Serving gives the success line with the
        /// request JSON appended.
        /// </summary>
        private string BuildHealthCheckMessage(HealthCheckResponse response, string checkName, string payload)
        {
            if (response.Status != HealthCheckResponse.Types.ServingStatus.Serving)
            {
                return $"{checkName} event receive failed: {response.Status}";
            }

            return checkName + " received successfully: " + payload;
        }

        /// <summary>
        /// Builds one line from the reply's error parts. A client error starts the text; a server
        /// error either starts it or is appended after "; ". For eventName "SdpLogin" with client
        /// error "E1" and server error "E2", the result is "SdpLoginevent sent failedE1; E2". With
        /// neither error, the success text carries the payload.
        /// </summary>
        protected string BuildSendResultMessage(YarkonReply reply, string eventName, string payload)
        {
            var result = string.Empty;
            if (reply.Error?.ClientError?.Error != null)
            {
                result = eventName + "event sent failed" + string.Join("; ", new[] { reply.Error.ClientError.Error });
            }
            if (reply.Error?.ServerError?.Error != null)
            {
                if (string.IsNullOrEmpty(result))
                {
                    result = eventName + "event sent failed";
                }
                else
                {
                    result += "; ";
                }
                result += reply.Error.ServerError.Error;
            }
            // Reached with an empty result only when both the client and the server error were
            // absent, so the reply counts as a success.
            if (result == string.Empty)
            {
                result = eventName + "event is sent successfully:" + payload;
            }
            return result;
        }

        /// <summary>
        /// With EventBackend fixed at "yarkon", every event takes the gRPC branch. The Snowplow
        /// branch returns the HTTP status and body, and its HttpRequestException is wrapped by
        /// SendSnowplowEvent.
        /// </summary>
        protected override string SendEvent(ReportingEvent reportingEvent)
        {
            if (EventBackend.Equals("snowplow"))
            {
                var serverReply = SendSnowplowEvent(reportingEvent);
                return reportingEvent.EventName + " event is sent successfully Snowplow Server returned: " + serverReply;
            }
            else
            {
                try
                {
                    // The lock spans the whole routed call, including schema loading and the extra
                    // validation error send, so a slow gRPC call delays every other caller of
                    // SendEvent on this instance.
                    lock (_sendLock)
                    {
                        return RouteEvent(reportingEvent);
                    }
                }
                catch (RpcException e)
                {
                    // Only RpcException is wrapped; the flag passed is true only for
                    // DeadlineExceeded. Other exceptions, such as a missing schema resource or a
                    // parse error, reach the caller unchanged.
                    throw new ReportingException(e, e.StatusCode == StatusCode.DeadlineExceeded);
                }
            }
        }

        /// <summary>
        /// Probes the service through the client's b5cjRcPNiqN call with an empty request and the
        /// xFWjeuAMhVQ() value as the second argument. The result is the name of a
        /// HealthCheckOutcome value, not a send summary.
        /// </summary>
        private string SDP_HealthCheck_443(ReportingEvent reportingEvent)
        {
            var request = new Com.EVBEZO.Yarkon.Agent.Health.HealthCheckRequest();

            try
            {
                var response2 = _agentServiceClient.b5cjRcPNiqN(request, _agentServiceClient.xFWjeuAMhVQ());
                BuildHealthCheckMessage(response2, "HealthCheck_443", JsonConvert.SerializeObject(request));

                // Serving maps to Success, and any other status such as NotServing maps to Error.
                // DeadlineExceeded maps to Timeout, other RpcExceptions map to Error, and any
                // other exception is thrown to the caller.
                if (response2.Status == HealthCheckResponse.Types.ServingStatus.Serving)
                {
                    pcDjnngoxvY.Info("Health check (443) received successfully");
                    return HealthCheckOutcome.Success.ToString();
                }
                else
                {
                    pcDjnngoxvY.Info($"Health check (443) failed with status: {response2.Status}");
                    return HealthCheckOutcome.Error.ToString();
                }
            }
            catch (RpcException rpcEx2) when (rpcEx2.StatusCode == StatusCode.DeadlineExceeded)
            {
                pcDjnngoxvY.Info("Health check (443) timed out. Possible public network restriction.");
                return HealthCheckOutcome.Timeout.ToString();
            }
            catch (RpcException rpcEx2)
            {
                pcDjnngoxvY.Info(rpcEx2, "gRPC error during health check (443).");
                return HealthCheckOutcome.Error.ToString();
            }
        }

        /// <summary>
        /// Same outcome mapping as SDP_HealthCheck_443, but the request goes through the Check
        /// method of the object that JW9jeIeBccW() returns. The RpcExceptions are caught here, so
        /// SendEvent's wrapping never sees them for this route.
        /// </summary>
        private string SDP_HealthCheck(ReportingEvent reportingEvent)
        {
            var request = new Com.EVBEZO.Yarkon.Agent.Health.HealthCheckRequest();

            try
            {
                var response = _agentServiceClient.JW9jeIeBccW().Check(request, _agentServiceClient.xFWjeuAMhVQ());
                BuildHealthCheckMessage(response, "HealthCheck", JsonConvert.SerializeObject(request));

                if (response.Status == HealthCheckResponse.Types.ServingStatus.Serving)
                {
                    pcDjnngoxvY.Info("Health check (443) received successfully");
                    return HealthCheckOutcome.Success.ToString();
                }
                else
                {
                    pcDjnngoxvY.Info($"Health check (443) failed with status: {response.Status}");
                    return HealthCheckOutcome.Error.ToString();
                }
            }
            catch (RpcException rpcEx) when (rpcEx.StatusCode == StatusCode.DeadlineExceeded)
            {
                pcDjnngoxvY.Info("Health check timed out. Possible public network restriction.");
                return HealthCheckOutcome.Timeout.ToString();
            }
            catch (RpcException rpcEx)
            {
                pcDjnngoxvY.Info(rpcEx, "gRPC error during health check.");
                return HealthCheckOutcome.Error.ToString();
            }
        }

        /// <summary>
        /// Dispatches on the exact, case-sensitive event name. "Network|ping" with a capital letter
        /// falls to the default generic event. A null EventName also reaches the default branch,
        /// since a switch on a null string matches no case.
        /// </summary>
        public string RouteEvent(ReportingEvent reportingEvent)
        {
            switch (reportingEvent.EventName)
            {
                case "traffic|swg|firefly":
                    return ReportFireflyEvent(reportingEvent);
                case "traffic|swg|url_block":
                    return ReportUrlBlock(reportingEvent);
                case "traffic|swg|url_warn":
                    return ReportUrlWarn(reportingEvent);
                case "network|choose_network":
                    return ReportChooseNetwork(reportingEvent);
                case "network|connect|success":
                    return ReportConnectSuccess(reportingEvent);
                case "network|connect_user_initiated":
                    return ReportConnectUserInitiated(reportingEvent);
                case "network|connect_app_initiated":
                    return ReportConnectAppInitiated(reportingEvent);
                case "network|connect_failure":
                    return ReportConnectFailure(reportingEvent);
                case "network|disconnect_user_initiated":
                    return ReportDisconnectUserInitiated(reportingEvent);
                case "network|ping":
                    return ReportPing(reportingEvent);
                case "sdp|login":
                    return ReportSdpLogin(reportingEvent);
                case "sdp|login_success":
                    return ReportSdpLoginSuccess(reportingEvent);
                case "sdp|login_failed":
                    return ReportSdpLoginFailed(reportingEvent);
                case "sdp|socket|dropped":
                    return ReportSdpSocketDropped(reportingEvent);
                case "device|register":
                    return ReportDeviceRegister(reportingEvent);
                case "device|register_failed":
                    return ReportDeviceRegisterFailed(reportingEvent);
                case "device|register_success":
                    return ReportDeviceRegisterSuccess(reportingEvent);
                case "system|awake":
                    return ReportSystemAwake(reportingEvent);
                case "health_check":
                    return SDP_HealthCheck(reportingEvent);
                case "health_check_443":
                    return SDP_HealthCheck_443(reportingEvent);
                case "settings|general|disable_notifications":
                    return ReportDisableNotifications(reportingEvent);
                case "settings|general|enable_notifications":
                    return ReportEnableNotifications(reportingEvent);
                case "settings|network|disable_always_on":
                    return ReportDisableAlwaysOn(reportingEvent);
                case "settings|network|enable_trusted_networks":
                    return ReportEnableTrustedNetworks(reportingEvent);
                case "settings|network|trusted_network_added":
                    return ReportTrustedNetworkAdded(reportingEvent);
                case "settings|network|trusted_network_removed":
                    return ReportTrustedNetworkRemoved(reportingEvent);
                case "workspace|logout":
                    return ReportWorkspaceLogout(reportingEvent);
                case "support|support|run_troubleshooting_start":
                    return ReportTroubleshootingStart(reportingEvent);
                case "support|support|run_troubleshooting_completed":
                    return ReportTroubleshootingCompleted(reportingEvent);
                case "support|support|run_troubleshooting_failed":
                    return ReportTroubleshootingFailed(reportingEvent);
                case "support|user_guides|enter":
                    return ReportUserGuidesEnter(reportingEvent);
                case "traffic|swg|malware_protection|infected_payload":
                    return ReportInfectedPayload(reportingEvent);
                case "traffic|swg|malware_protection|scan_skipped":
                    return ReportScanSkipped(reportingEvent);
                case "settings|network|disable_wifi_security":
                    return ReportDisableWifiSecurity(reportingEvent);
                case "settings|network|enable_wifi_security":
                    return ReportEnableWifiSecurity(reportingEvent);
                case "settings|network|enable_always_on":
                    return ReportEnableAlwaysOn(reportingEvent);
                case "settings|protocols|vpn_changed":
                    return ReportVpnChanged(reportingEvent);
                case "support|chat|start":
                    return ReportChatStart(reportingEvent);
                case "network|disconnect_app_initiated":
                    return ReportDisconnectAppInitiated(reportingEvent);
                case "system|sleep":
                    return ReportSystemSleep(reportingEvent);
                case "workspace|launch":
                    return ReportWorkspaceLaunch(reportingEvent);
                case "settings|general|disable_connect_on_launch":
                    return ReportDisableConnectOnLaunch(reportingEvent);
                case "settings|general|enable_connect_on_launch":
                    return ReportEnableConnectOnLaunch(reportingEvent);
                case "settings|network|disable_trusted_networks":
                    return ReportDisableTrustedNetworks(reportingEvent);
                case "settings|general|check_for_updates":
                    return ReportCheckForUpdates(reportingEvent);
                case "workspace|web|authentication_completed":
                    return ReportWebAuthSuccess(reportingEvent);
                case "dpc|device_dpc_failed":
                    return ReportDeviceDpcFailed(reportingEvent);
                // Routed explicitly to the generic event, which is the same handling as the
                // default branch.
                case "network|trusted_network_https_server_check":
                    return ReportGenericEvent(reportingEvent);
                // All the names in this group are validated and filtered against schema version
                // "1_0_0". Each needs an embedded resource named as GetMappingFirefly builds it,
                // or the send throws FileNotFoundException.
                case "workspace|auto_logout":
                case "firefly|generic_event":
                case "sdpv2|status":
                case "login|switch_user":
                case "swg|generic_event":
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
                    return ReportSchemaEvent(reportingEvent, "1_0_0");
                // Any unlisted name is sent as a BiGeneralEvent carrying every Context entry as a
                // string, with no schema check.
                default:
                    return ReportGenericEvent(reportingEvent);
            }
        }

        /// <summary>
        /// Posts the event's prebuilt JsonObject and returns the status name and the UTF-8 decoded
        /// body, for example "OK" followed by the collector's reply. Only HttpRequestException is
        /// wrapped, with the flag set to false.
        /// </summary>
        protected string SendSnowplowEvent(ReportingEvent reportingEvent)
        {
            try
            {
                var jsonObject = reportingEvent.JsonObject;
                var response = PostToSnowplow(jsonObject);
                using (var ms = new MemoryStream())
                {
                    // Copies the response stream into memory so the whole body can be decoded at
                    // once before the status and text are joined.
                    response.Content.ReadAsStream().CopyTo(ms);
                    return $"{response.StatusCode} {Encoding.UTF8.GetString(ms.ToArray())}";
                }
            }
            catch (HttpRequestException httpEx)
            {
                throw new ReportingException(httpEx, false);
            }
        }

        /// <summary>
        /// Sends synchronously with HttpClient.Send, so the calling thread blocks until the
        /// collector answers. The body is sent as UTF-8 with content type application/json.
        /// </summary>
        protected HttpResponseMessage PostToSnowplow(string json)
        {
            var httpRequestMessage = new HttpRequestMessage();
            httpRequestMessage.Method = HttpMethod.Post;
            httpRequestMessage.RequestUri = new Uri("https://sp-collector.example/com.snowplowanalytics.snowplow/tp2");
            var sc = new StringContent(json, Encoding.UTF8, "application/json");
            httpRequestMessage.Content = sc;

            var httpClient = new HttpClient();
            HttpResponseMessage response;
            response = httpClient.Send(httpRequestMessage);
            return response;
        }

        /// <summary>
        /// Same pattern as every typed Report method below: build the event message with shared
        /// agent attributes and type-specific parts, call the client method for that type, and turn
        /// the reply into a summary with the message serialized as JSON.
        /// </summary>
        protected string ReportUrlBlock(ReportingEvent reportingEvent)
        {
            var eventMessage = new TrafficSwgUrlBlock
            {
                SwgCommon = BuildSwgCommonAttributes(reportingEvent),
                AgentCommon = BuildAgentCommonAttributes(reportingEvent)
            };
            var response = _agentServiceClient.eAijeWcrnQT(eventMessage);
            return BuildSendResultMessage(response, "TrafficSwgUrlBlock", JsonConvert.SerializeObject(eventMessage));
        }

        /// <summary>
        /// Builds a parser whose type registry holds the types from the wrappers file that
        /// StringValue belongs to, so packed Any values of those types can be resolved. Only
        /// InvalidProtocolBufferException is caught, and then the default value (null for a message
        /// class) is returned.
        /// </summary>
        protected static T ParseJsonMessage<T>(string json) where T : IMessage, new()
        {
            var typeRegistry = TypeRegistry.FromFiles(
                StringValue.Descriptor.File
                );

            var parser = new JsonParser(JsonParser.Settings.Default.WithTypeRegistry(typeRegistry));

            try
            {
                return parser.Parse<T>(json);
            }
            catch (InvalidProtocolBufferException ex)
            {
                Console.Error.WriteLine("Failed to parse JSON: " + ex.Message);
                return default;
            }
        }

        /// <summary>
        /// The SecurityEvent body comes ready-made as JSON in the fireflyEventData context entry.
        /// Empty data or a failed parse logs a warning and returns an empty string without sending
        /// anything.
        /// </summary>
        protected string ReportFireflyEvent(ReportingEvent reportingEvent)
        {
            string v = GetContextValue(reportingEvent, "fireflyEventData", string.Empty);

            if (string.IsNullOrEmpty(v))
            {
                pcDjnngoxvY.Warn("fireflyEventData is null or empty");
                return string.Empty;
            }

            SecurityEvent eventMessage = ParseJsonMessage<SecurityEvent>(v);
            if (eventMessage == null)
            {
                pcDjnngoxvY.Warn("Failed to create SecurityEvent from fireflyEventData: " + v);
                return string.Empty;
            }

            // Any agent attributes present in the incoming JSON are replaced, so the message
            // always carries this device's identity, time and network state.
            eventMessage.AgentCommon = BuildAgentCommonAttributes(reportingEvent);
            var response = _agentServiceClient.USbjelnmqWB(eventMessage);
            return BuildSendResultMessage(response, reportingEvent.EventName, JsonConvert.SerializeObject(eventMessage));
        }

        /// <summary>
        /// Shares the SWG attribute building with ReportUrlBlock and differs only in message type
        /// and client call.
        /// </summary>
        protected string ReportUrlWarn(ReportingEvent reportingEvent)
        {
            var eventMessage = new TrafficSwgUrlWarn
            {
                SwgCommon = BuildSwgCommonAttributes(reportingEvent),
                AgentCommon = BuildAgentCommonAttributes(reportingEvent)
            };
            var response = _agentServiceClient.BKSjegIAFBr(eventMessage);
            return BuildSendResultMessage(response, "TrafficSwgUrlWarn", JsonConvert.SerializeObject(eventMessage));
        }

        /// <summary>
        /// Adds only the network attributes; the VPN attributes appear just on connect success and
        /// ping.
        /// </summary>
        protected string ReportChooseNetwork(ReportingEvent reportingEvent)
        {
            var eventMessage = new NetworkChooseNetwork
            {
                AgentCommon = BuildAgentCommonAttributes(reportingEvent), 
                Network = BuildNetworkAttributes(reportingEvent)
            };
            var response = _agentServiceClient.er9jee1CETN(eventMessage);
            return BuildSendResultMessage(response, "NetworkChooseNetwork", JsonConvert.SerializeObject(eventMessage));
        }

        /// <summary>
        /// The only connect event that carries VPN attributes, so its vpn_protocol context value is
        /// read as a digit code through ParseVpnProtocol.
        /// </summary>
        protected string ReportConnectSuccess(ReportingEvent reportingEvent)
        {
            var eventMessage = new NetworkConnectSuccess
            {
                AgentCommon = BuildAgentCommonAttributes(reportingEvent), 
                Network = BuildNetworkAttributes(reportingEvent), 
                VpnAttributes = BuildVpnAttributes(reportingEvent)
            };
            var response = _agentServiceClient.Ul1jeRsDgA7(eventMessage);
            return BuildSendResultMessage(response, "NetworkConnectSuccess", JsonConvert.SerializeObject(eventMessage));
        }

        protected string ReportConnectUserInitiated(ReportingEvent reportingEvent)
        {
            var eventMessage = new NetworkConnectUserInitiated
            {
                AgentCommon = BuildAgentCommonAttributes(reportingEvent),
                Network = BuildNetworkAttributes(reportingEvent)
            };

            var response = _agentServiceClient.t8WjeLkxYaa(eventMessage);
            return BuildSendResultMessage(response, "NetworkConnectUserInitiated", JsonConvert.SerializeObject(eventMessage));
        }
        protected string ReportConnectAppInitiated(ReportingEvent reportingEvent)
        {
            var eventMessage = new NetworkConnectAppInitiated
            {
                AgentCommon = BuildAgentCommonAttributes(reportingEvent),
                Network = BuildNetworkAttributes(reportingEvent)
            };

            var response = _agentServiceClient.nHbjeUcYd45(eventMessage);
            return BuildSendResultMessage(response, "NetworkConnectAppInitiated", JsonConvert.SerializeObject(eventMessage));
        }
        /// <summary>
        /// Adds error attributes from error_code and error_message next to the network attributes.
        /// </summary>
        protected string ReportConnectFailure(ReportingEvent reportingEvent)
        {
            var eventMessage = new NetworkConnectFailure
            {
                AgentCommon = BuildAgentCommonAttributes(reportingEvent),
                Network = BuildNetworkAttributes(reportingEvent),
                Error = BuildErrorAttributes(reportingEvent)
            };

            var response = _agentServiceClient.fTOjebnBO8o(eventMessage);
            return BuildSendResultMessage(response, "NetworkConnectFailure", JsonConvert.SerializeObject(eventMessage));
        }
        protected string ReportDisconnectUserInitiated(ReportingEvent reportingEvent)
        {
            var eventMessage = new NetworkDisconnectUserInitiated
            {
                AgentCommon = BuildAgentCommonAttributes(reportingEvent),
                Network = BuildNetworkAttributes(reportingEvent)
            };
            var response = _agentServiceClient.BZbjeDIQQyB(eventMessage);
            return BuildSendResultMessage(response, "NetworkDisconnectUserInitiated", JsonConvert.SerializeObject(eventMessage));
        }

        /// <summary>
        /// Latency has no default: the "latency" entry must exist and parse as a double, or
        /// building the message throws. The gateway location defaults to an empty string.
        /// </summary>
        protected string ReportPing(ReportingEvent reportingEvent)
        {
            var eventMessage = new NetworkPing
            {
                AgentCommon = BuildAgentCommonAttributes(reportingEvent),
                GatewayLocation = GetContextValue(reportingEvent, "gateway_location", string.Empty),
                Latency = double.Parse(reportingEvent.Context?["latency"].ToString()),
                VpnAttributes = BuildVpnAttributes(reportingEvent),
                Network = BuildNetworkAttributes(reportingEvent)
            };
            var response = _agentServiceClient.CjsjeTyPEX8(eventMessage);
            return BuildSendResultMessage(response, "NetworkPing", JsonConvert.SerializeObject(eventMessage));
        }

        protected string ReportSdpLogin(ReportingEvent reportingEvent)
        {
            var eventMessage = new SdpLogin
            {
                AgentCommon = BuildAgentCommonAttributes(reportingEvent)
            };

            var response = _agentServiceClient.GPPje8uC0PT(eventMessage);
            return BuildSendResultMessage(response, "SdpLogin", JsonConvert.SerializeObject(eventMessage));
        }

        protected string ReportSdpLoginSuccess(ReportingEvent reportingEvent)
        {
            var eventMessage = new SdpLoginSuccess
            {
                AgentCommon = BuildAgentCommonAttributes(reportingEvent)
            };

            var response = _agentServiceClient.zP6jeCKP1O6(eventMessage);
            return BuildSendResultMessage(response, "SdpLoginSuccess", JsonConvert.SerializeObject(eventMessage));
        }

        /// <summary>
        /// Carries error attributes in the same way as the connect, register and troubleshooting
        /// failure events.
        /// </summary>
        protected string ReportSdpLoginFailed(ReportingEvent reportingEvent)
        {
            var eventMessage = new SdpLoginFailed
            {
                AgentCommon = BuildAgentCommonAttributes(reportingEvent),
                Error = BuildErrorAttributes(reportingEvent)
            };

            var response = _agentServiceClient.Dwsje67Rply(eventMessage);
            return BuildSendResultMessage(response, "SdpLoginFailed", JsonConvert.SerializeObject(eventMessage));
        }

        protected string ReportSdpSocketDropped(ReportingEvent reportingEvent)
        {
            var eventMessage = new SdpSocketDropped
            {
                AgentCommon = BuildAgentCommonAttributes(reportingEvent),
                Error = BuildErrorAttributes(reportingEvent)
            };

            var response = _agentServiceClient.BaSje18dW1d(eventMessage);
            return BuildSendResultMessage(response, "SdpSocketDropped", JsonConvert.SerializeObject(eventMessage));
        }

        /// <summary>
        /// Copies TenantTokenBased straight from the event rather than from Context; the register
        /// success and failure events do the same.
        /// </summary>
        protected string ReportDeviceRegister(ReportingEvent reportingEvent)
        {
            var eventMessage = new DeviceRegister
            {
                AgentCommon = BuildAgentCommonAttributes(reportingEvent),
                TenantTokenBased = reportingEvent.TenantTokenBased
            };

            var response = _agentServiceClient.Um9jeN2qZIN(eventMessage);
            return BuildSendResultMessage(response, "DeviceRegister", JsonConvert.SerializeObject(eventMessage));
        }

        protected string ReportDeviceRegisterFailed(ReportingEvent reportingEvent)
        {
            var eventMessage = new DeviceRegisterFailed
            {
                AgentCommon = BuildAgentCommonAttributes(reportingEvent),
                Error = BuildErrorAttributes(reportingEvent),
                TenantTokenBased = reportingEvent.TenantTokenBased
            };

            var response = _agentServiceClient.NoKjedoqtS7(eventMessage);
            return BuildSendResultMessage(response, "DeviceRegisterFailed", JsonConvert.SerializeObject(eventMessage));
        }

        protected string ReportDeviceRegisterSuccess(ReportingEvent reportingEvent)
        {
            var eventMessage = new DeviceRegisterSuccess
            {
                AgentCommon = BuildAgentCommonAttributes(reportingEvent),
                TenantTokenBased = reportingEvent.TenantTokenBased
            };

            var response = _agentServiceClient.hd1je5JEyTc(eventMessage);
            return BuildSendResultMessage(response, "DeviceRegisterSuccess", JsonConvert.SerializeObject(eventMessage));
        }

        protected string ReportSystemAwake(ReportingEvent reportingEvent)
        {
            var eventMessage = new SystemAwake
            {
                AgentCommon = BuildAgentCommonAttributes(reportingEvent)
            };

            var response = _agentServiceClient.lBejeOtAncV(eventMessage);
            return BuildSendResultMessage(response, "SystemAwake", JsonConvert.SerializeObject(eventMessage));
        }

        protected string ReportDisableNotifications(ReportingEvent reportingEvent)
        {
            var eventMessage = new SettingsGeneralDisableNotifications
            {
                AgentCommon = BuildAgentCommonAttributes(reportingEvent)
            };

            var response = _agentServiceClient.gwJjeZsUlUb(eventMessage);
            return BuildSendResultMessage(response, "SettingsGeneralDisableNotifications", JsonConvert.SerializeObject(eventMessage));
        }

        protected string ReportEnableNotifications(ReportingEvent reportingEvent)
        {
            var eventMessage = new SettingsGeneralEnableNotifications
            {
                AgentCommon = BuildAgentCommonAttributes(reportingEvent)
            };

            var response = _agentServiceClient.NjwjeEIyLnX(eventMessage);
            return BuildSendResultMessage(response, "SettingsGeneralEnableNotifications", JsonConvert.SerializeObject(eventMessage));
        }

        protected string ReportDisableAlwaysOn(ReportingEvent reportingEvent)
        {
            var eventMessage = new SettingsNetworkDisableAlwaysOn
            {
                AgentCommon = BuildAgentCommonAttributes(reportingEvent)
            };

            var response = _agentServiceClient.d3Wje4Vx2Tn(eventMessage);
            return BuildSendResultMessage(response, "SettingsNetworkDisableAlwaysOn", JsonConvert.SerializeObject(eventMessage));
        }

        protected string ReportEnableTrustedNetworks(ReportingEvent reportingEvent)
        {
            var eventMessage = new SettingsNetworkEnableTrustedNetworks
            {
                AgentCommon = BuildAgentCommonAttributes(reportingEvent)
            };

            var response = _agentServiceClient.PdkjeKybD5M(eventMessage);
            return BuildSendResultMessage(response, "SettingsNetworkEnableTrustedNetworks", JsonConvert.SerializeObject(eventMessage));
        }

        /// <summary>
        /// The SSID comes from "wifi_ssid" and is empty when missing; the removed event reads the
        /// same key.
        /// </summary>
        protected string ReportTrustedNetworkAdded(ReportingEvent reportingEvent)
        {
            var eventMessage = new SettingsNetworkTrustedNetworkAdded
            {
                AgentCommon = BuildAgentCommonAttributes(reportingEvent),
                WifiSsid = GetContextValue(reportingEvent, "wifi_ssid", string.Empty)
            };

            var response = _agentServiceClient.IjPjeGdBNBe(eventMessage);
            return BuildSendResultMessage(response, "SettingsNetworkTrustedNetworkAdded", JsonConvert.SerializeObject(eventMessage));
        }

        protected string ReportTrustedNetworkRemoved(ReportingEvent reportingEvent)
        {
            var eventMessage = new SettingsNetworkTrustedNetworkRemoved
            {
                AgentCommon = BuildAgentCommonAttributes(reportingEvent),
                WifiSsid = GetContextValue(reportingEvent, "wifi_ssid", string.Empty)
            };

            var response = _agentServiceClient.pHyjeskm1X1(eventMessage);
            return BuildSendResultMessage(response, "SettingsNetworkTrustedNetworkRemoved", JsonConvert.SerializeObject(eventMessage));
        }

        protected string ReportWorkspaceLogout(ReportingEvent reportingEvent)
        {
            var eventMessage = new WorkspaceLogout
            {
                AgentCommon = BuildAgentCommonAttributes(reportingEvent)
            };

            var response = _agentServiceClient.RuMje7WRNnH(eventMessage);
            return BuildSendResultMessage(response, "WorkspaceLogout", JsonConvert.SerializeObject(eventMessage));
        }

        protected string ReportTroubleshootingStart(ReportingEvent reportingEvent)
        {
            var eventMessage = new SupportSupportRunTroubleshootingStart
            {
                AgentCommon = BuildAgentCommonAttributes(reportingEvent)
            };

            var response = _agentServiceClient.i2ljeVJvFiJ(eventMessage);
            return BuildSendResultMessage(response, "SupportSupportRunTroubleshootingStart", JsonConvert.SerializeObject(eventMessage));
        }
        protected string ReportTroubleshootingCompleted(ReportingEvent reportingEvent)
        {
            var eventMessage = new SupportSupportRunTroubleshootingCompleted
            {
                AgentCommon = BuildAgentCommonAttributes(reportingEvent)
            };

            var response = _agentServiceClient.bQxjeHQwepW(eventMessage);
            return BuildSendResultMessage(response, "SupportSupportRunTroubleshootingCompleted", JsonConvert.SerializeObject(eventMessage));
        }

        protected string ReportTroubleshootingFailed(ReportingEvent reportingEvent)
        {
            var eventMessage = new SupportSupportRunTroubleshootingFailed
            {
                AgentCommon = BuildAgentCommonAttributes(reportingEvent),
                Error = BuildErrorAttributes(reportingEvent)
            };

            var response = _agentServiceClient.PknjeAKSejE(eventMessage);
            return BuildSendResultMessage(response, "SupportSupportRunTroubleshootingFailed", JsonConvert.SerializeObject(eventMessage));
        }

        protected string ReportUserGuidesEnter(ReportingEvent reportingEvent)
        {
            var eventMessage = new SupportUserGuidesEnter
            {
                AgentCommon = BuildAgentCommonAttributes(reportingEvent)
            };

            var response = _agentServiceClient.KltjeX8qkhL(eventMessage);
            return BuildSendResultMessage(response, "SupportUserGuidesEnter", JsonConvert.SerializeObject(eventMessage));
        }

        /// <summary>
        /// Carries the full malware attributes plus infectionName and infectionType, both
        /// defaulting to "UNKNOWN".
        /// </summary>
        protected string ReportInfectedPayload(ReportingEvent reportingEvent)
        {
            var eventMessage = new TrafficMalwareProtectionInfectedPayload
            {
                AgentCommon = BuildAgentCommonAttributes(reportingEvent),
                MalwareCommon = BuildMalwareCommonAttributes(reportingEvent),
                InfectionName = GetContextValue(reportingEvent, "infectionName", "UNKNOWN"),
                InfectionType = GetContextValue(reportingEvent, "infectionType", "UNKNOWN")
            };

            var response = _agentServiceClient.IhNjeYX1rid(eventMessage);
            return BuildSendResultMessage(response, "TrafficMalwareProtectionInfectedPayload", JsonConvert.SerializeObject(eventMessage));
        }

        /// <summary>
        /// Uses the same malware attributes as ReportInfectedPayload, with a skipReason that
        /// defaults to "UNKNOWN".
        /// </summary>
        protected string ReportScanSkipped(ReportingEvent reportingEvent)
        {
            var eventMessage = new TrafficMalwareProtectionScanSkipped
            {
                AgentCommon = BuildAgentCommonAttributes(reportingEvent),
                MalwareCommon = BuildMalwareCommonAttributes(reportingEvent),
                SkipReason = GetContextValue(reportingEvent, "skipReason", "UNKNOWN")
            };

            var response = _agentServiceClient.fDaje2NkMnH(eventMessage);
            return BuildSendResultMessage(response, "TrafficMalwareProtectionScanSkipped", JsonConvert.SerializeObject(eventMessage));
        }

        protected string ReportDisableWifiSecurity(ReportingEvent reportingEvent)
        {
            var eventMessage = new SettingsNetworkDisableWifiSecurity
            {
                AgentCommon = BuildAgentCommonAttributes(reportingEvent)
            };

            var response = _agentServiceClient.sOWjeFBZ5LB(eventMessage);
            return BuildSendResultMessage(response, "SettingsNetworkDisableWifiSecurity", JsonConvert.SerializeObject(eventMessage));
        }

        protected string ReportEnableWifiSecurity(ReportingEvent reportingEvent)
        {
            var eventMessage = new SettingsNetworkEnableWifiSecurity
            {
                AgentCommon = BuildAgentCommonAttributes(reportingEvent)
            };

            var response = _agentServiceClient.rjNjex78Wqr(eventMessage);
            return BuildSendResultMessage(response, "SettingsNetworkEnableWifiSecurity", JsonConvert.SerializeObject(eventMessage));
        }

        protected string ReportEnableAlwaysOn(ReportingEvent reportingEvent)
        {
            var eventMessage = new SettingsNetworkEnableAlwaysOn
            {
                AgentCommon = BuildAgentCommonAttributes(reportingEvent)
            };

            var response = _agentServiceClient.XDWjeosie28(eventMessage);
            return BuildSendResultMessage(response, "SettingsNetworkEnableAlwaysOn", JsonConvert.SerializeObject(eventMessage));
        }

        /// <summary>
        /// The previous selection is always Unspecified. Unlike the connect and ping events, this
        /// one reads "vpn_protocol" as a protocol name, so the same key holds "2" for one event
        /// type and "openvpn" for this one.
        /// </summary>
        protected string ReportVpnChanged(ReportingEvent reportingEvent)
        {
            var eventMessage = new SettingsProtocolsVpnChanged
            {
                AgentCommon = BuildAgentCommonAttributes(reportingEvent),
                PreviousVpnProtocolSelection = SettingsProtocolsVpnChanged.Types.SETTINGS_PROTOCOLS_OPTIONS.Unspecified,
                SelectedVpnProtocolSelection = ParseVpnProtocolSelection(GetContextValue(reportingEvent, "vpn_protocol", "UNKNOWN"))
            };

            var response = _agentServiceClient.bDQjekXCiaX(eventMessage);
            return BuildSendResultMessage(response, "SettingsProtocolsVpnChanged", JsonConvert.SerializeObject(eventMessage));
        }

        /// <summary>
        /// The match ignores case, so "WireGuard" gives Wireguard and "DEFAULT" gives Default; the
        /// "UNKNOWN" fallback and any other text give Unspecified.
        /// </summary>
        protected SettingsProtocolsVpnChanged.Types.SETTINGS_PROTOCOLS_OPTIONS ParseVpnProtocolSelection(string protocol)
        {
            switch (protocol.ToLowerInvariant())
            {
                case "ikev2":
                    return SettingsProtocolsVpnChanged.Types.SETTINGS_PROTOCOLS_OPTIONS.Ikev2;
                case "wireguard":
                    return SettingsProtocolsVpnChanged.Types.SETTINGS_PROTOCOLS_OPTIONS.Wireguard;
                case "openvpn":
                    return SettingsProtocolsVpnChanged.Types.SETTINGS_PROTOCOLS_OPTIONS.OpenVpn;
                case "default":
                    return SettingsProtocolsVpnChanged.Types.SETTINGS_PROTOCOLS_OPTIONS.Default;
                default:
                    return SettingsProtocolsVpnChanged.Types.SETTINGS_PROTOCOLS_OPTIONS.Unspecified;
            }
        }

        /// <summary>
        /// Sends only the shared agent attributes.
        /// </summary>
        protected string ReportChatStart(ReportingEvent reportingEvent)
        {
            var eventMessage = new SupportChatStart
            {
                AgentCommon = BuildAgentCommonAttributes(reportingEvent)
            };

            var response = _agentServiceClient.gbrjeiG4lPj(eventMessage);
            return BuildSendResultMessage(response, "SupportChatStart", JsonConvert.SerializeObject(eventMessage));
        }

        protected string ReportDisconnectAppInitiated(ReportingEvent reportingEvent)
        {
            var eventMessage = new NetworkDisconnectAppInitiated
            {
                AgentCommon = BuildAgentCommonAttributes(reportingEvent),
                Network = BuildNetworkAttributes(reportingEvent)
            };

            var response = _agentServiceClient.vZ9jeSLPntg(eventMessage);
            return BuildSendResultMessage(response, "NetworkDisconnectAppInitiated", JsonConvert.SerializeObject(eventMessage));
        }

        protected string ReportSystemSleep(ReportingEvent reportingEvent)
        {
            var eventMessage = new SystemSleep
            {
                AgentCommon = BuildAgentCommonAttributes(reportingEvent)
            };

            var response = _agentServiceClient.SCrjeQ7CLCs(eventMessage);
            return BuildSendResultMessage(response, "SystemSleep", JsonConvert.SerializeObject(eventMessage));
        }

        /// <summary>
        /// Sends only the shared agent attributes, like the other launch, settings and support
        /// events here.
        /// </summary>
        protected string ReportWorkspaceLaunch(ReportingEvent reportingEvent)
        {
            var eventMessage = new WorkspaceLaunch
            {
                AgentCommon = BuildAgentCommonAttributes(reportingEvent)
            };

            var response = _agentServiceClient.kLAjey2agCo(eventMessage);
            return BuildSendResultMessage(response, "WorkspaceLaunch", JsonConvert.SerializeObject(eventMessage));
        }

        protected string ReportDisableConnectOnLaunch(ReportingEvent reportingEvent)
        {
            var eventMessage = new SettingsGeneralDisableConnectOnLaunch
            {
                AgentCommon = BuildAgentCommonAttributes(reportingEvent)
            };

            var response = _agentServiceClient.ubVjeqQmAws(eventMessage);
            return BuildSendResultMessage(response, "SettingsGeneralDisableConnectOnLaunch", JsonConvert.SerializeObject(eventMessage));
        }
        protected string ReportEnableConnectOnLaunch(ReportingEvent reportingEvent)
        {
            var eventMessage = new SettingsGeneralEnableConnectOnLaunch
            {
                AgentCommon = BuildAgentCommonAttributes(reportingEvent)
            };

            var response = _agentServiceClient.SXejezPUwAO(eventMessage);
            return BuildSendResultMessage(response, "SettingsGeneralEnableConnectOnLaunch", JsonConvert.SerializeObject(eventMessage));
        }
        protected string ReportDisableTrustedNetworks(ReportingEvent reportingEvent)
        {
            var eventMessage = new SettingsNetworkDisableTrustedNetworks
            {
                AgentCommon = BuildAgentCommonAttributes(reportingEvent)
            };

            var response = _agentServiceClient.ILkjRpPhyFj(eventMessage);
            return BuildSendResultMessage(response, "SettingsNetworkDisableTrustedNetworks", JsonConvert.SerializeObject(eventMessage));
        }
        protected string ReportCheckForUpdates(ReportingEvent reportingEvent)
        {
            var eventMessage = new SettingsGeneralCheckForUpdates
            {
                AgentCommon = BuildAgentCommonAttributes(reportingEvent)
            };

            var response = _agentServiceClient.mYvjRjDOb7O(eventMessage);
            return BuildSendResultMessage(response, "SettingsGeneralCheckForUpdates", JsonConvert.SerializeObject(eventMessage));
        }
        protected string ReportWebAuthSuccess(ReportingEvent reportingEvent)
        {
            var eventMessage = new WorkspaceWebAuthSuccess
            {
                AgentCommon = BuildAgentCommonAttributes(reportingEvent)
            };

            var response = _agentServiceClient.Hq1jRrQ4tkg(eventMessage);
            return BuildSendResultMessage(response, "WorkspaceWebAuthSuccess", JsonConvert.SerializeObject(eventMessage));
        }
        /// <summary>
        /// Every Context entry is copied as a string Value, so {"count": 5, "x": null} becomes "5"
        /// and "". EventType is the raw name, which may be null, while the summary falls back to
        /// "BiGeneralEvent".
        /// </summary>
        protected string ReportGenericEvent(ReportingEvent reportingEvent)
        {
            var eventMessage = new BiGeneralEvent
            {
                AgentCommon = BuildAgentCommonAttributes(reportingEvent),
                EventType = reportingEvent.EventName
            };
            foreach (var item in reportingEvent.Context)
            {
                var valueStruct = new Google.Protobuf.WellKnownTypes.Value();
                valueStruct.StringValue = item.Value?.ToString() ?? string.Empty;
                eventMessage.Fields.Add(item.Key, valueStruct);
            }
            var response = _agentServiceClient.ABwjRmJ4YgR(eventMessage);
            return BuildSendResultMessage(response, !string.IsNullOrEmpty(reportingEvent.EventName) ? reportingEvent.EventName : "BiGeneralEvent",
                JsonConvert.SerializeObject(eventMessage));
        }
        /// <summary>
        /// The route for the "dpc|device_dpc_failed" name; it carries error attributes like the
        /// other failure events.
        /// </summary>
        protected string ReportDeviceDpcFailed(ReportingEvent reportingEvent)
        {
            var eventMessage = new DeviceDpcFailed
            {
                AgentCommon = BuildAgentCommonAttributes(reportingEvent),
                Error = BuildErrorAttributes(reportingEvent)
            };

            var response = _agentServiceClient.rrjjR3DXvwg(eventMessage);
            return BuildSendResultMessage(response, "DeviceDpcFailed", JsonConvert.SerializeObject(eventMessage));
        }

        /// <summary>
        /// Validates the top-level object against the schema first, then walks into object-typed
        /// properties with their own subschemas. The JSON must be an object, or JObject.Parse
        /// throws.
        /// </summary>
        protected bool ValidateJsonAgainstSchema(string json, JSchema schema, out IList<string> validationErrors)
        {
            JObject jsonObject = JObject.Parse(json);

            validationErrors = new List<string>();
            // Validate the JSON object against the schema
            bool isValid = jsonObject.IsValid(schema, out validationErrors);
            // The nested walk runs only after the top level passed, so a document that already
            // failed reports just its top-level errors.
            if (isValid)
            {
                foreach (var property in jsonObject.Properties())
                {
                    if (schema.Properties.TryGetValue(property.Name, out var fieldSchema))
                    {
                        // A nested error keeps its property path as a prefix. An error "Invalid
                        // type" inside property "device" is reported as "[device] Invalid type",
                        // and any nested failure makes the whole result false.
                        if (fieldSchema.Type == JSchemaType.Object && property.Value.Type == JTokenType.Object)
                        {
                            // Recursively validate the object fields
                            string nestedJson = property.Value.ToString();
                            if (!ValidateJsonAgainstSchema(nestedJson, fieldSchema, out var nestedErrors))
                            {
                                ((List<string>)validationErrors).AddRange(nestedErrors.Select(e => $"[{property.Name}] {e}"));
                                isValid = false;
                            }
                        }
                    }
                }
            }

            return isValid;
        }

        /// <summary>
        /// The event name is mapped to a manifest resource name by turning '|' into '_'. For
        /// example, "sdpv2|status" with version "1_0_0" becomes
        /// "DorlaTor.Service.sdpv2_status._1_0_0.sdpv2_status.json".
        /// </summary>
        private string GetMappingFirefly(string eventName, string version)
        {
            // Every '|' becomes '_', so deeper names keep their segments, for example
            // "metric|dcp|osquery" maps to a resource named with "metric_dcp_osquery" in both
            // places.
            string filename = eventName.Replace('|', '_');
            var filePath = $"DorlaTor.Service.{filename}._{version}.{filename}.json";

            try
            {
                var assembly = System.Reflection.Assembly.GetExecutingAssembly();
                using var stream = assembly.GetManifestResourceStream(filePath);
                // A missing resource is logged and thrown as FileNotFoundException; the catch
                // below logs it a second time and rethrows it unchanged.
                if (stream == null)
                {
                    pcDjnngoxvY.Error($"Resource not found: {filePath}");
                    throw new FileNotFoundException($"Resource not found: {filePath}");
                }
                using var reader = new StreamReader(stream);
                return reader.ReadToEnd();
            }
            catch (Exception ex)
            {
                pcDjnngoxvY.Error(ex, $"Error decoding resource at {filePath}");
                throw;
            }
        }

        /*
        @summary Handle & deserialize value as Value type, recursively for complex (Dictionary<str, Object<Dictionary?>>> types).
        @param fieldName the key for the event
        @param value the typed value for the event
        @param schema the schema whose properties give the field types
        @param result the result object to fill
        */
        protected bool TryConvertJsonValue(string fieldName, object value, JSchema schema, out Google.Protobuf.WellKnownTypes.Value result)
        {
            // A field is kept only when this returns true. An unknown field, or an object value
            // that is not a Dictionary<string, object>, returns false and is left out of the
            // event.
            result = new Google.Protobuf.WellKnownTypes.Value();

            // Looks the name up only in this schema's Properties, so nested keys are resolved
            // against the subschema the recursion passes in.
            if (schema.Properties.TryGetValue(fieldName, out var field))
            {
                // The schema's declared type decides the protobuf Value kind, lower-cased so the
                // enum name "String" matches "string". The casts in the integer and boolean branches
                // must match the boxed runtime type of the value. For example, a boxed long under an "integer"
                // schema throws InvalidCastException, because unboxing to int needs an exact type
                // match.
                switch (field.Type.ToString().ToLower())
                {
                    case "string":
                        result.StringValue = value.ToString();
                        return true;
                    case "number":
                        result.NumberValue = Convert.ToDouble(value);
                        return true;
                    case "integer":
                        result.NumberValue = (double)(int)value;
                        return true;
                    case "boolean":
                        result.BoolValue = (bool)value;
                        return true;
                    case "object":
                        // Cast to Dictionary
                        if (value is Dictionary<string, object> dict)
                        {
                            var objStruct = new Google.Protobuf.WellKnownTypes.Struct();

                            // Passes the object's own subschema as the schema for its members, so
                            // each member is typed by the nested properties. Members the subschema
                            // does not know are left out silently after a warning.
                            foreach (var kvp in dict)
                            {
                                if (TryConvertJsonValue(kvp.Key, kvp.Value, field, out var innerValue))
                                    objStruct.Fields.Add(kvp.Key, innerValue);
                            }

                            result.StructValue = objStruct;
                            return true;
                        }
                        return false;
                    // Any other type string gives a null Value. Combined types such as
                    // string-or-null print as "String, Null", which lower-cases to "string, null",
                    // matches no case and becomes a null Value.
                    default:
                        result.NullValue = Google.Protobuf.WellKnownTypes.NullValue.NullValue;
                        return true;
                }
            }
            else
            {
                // Only logged; the false result below drops the field from the outgoing event.
                pcDjnngoxvY.Warn($"Field '{fieldName}' is not defined in the schema.");
            }
            return false;
        }
        /// <summary>
        /// Reads and parses the schema resource on every call, validates the serialized Context,
        /// and then sends a BiGeneralEvent that holds only the fields TryConvertJsonValue accepts.
        /// </summary>
        private string ReportSchemaEvent(ReportingEvent reportingEvent, string version)
        {
            var eventName = reportingEvent.EventName;
            JSchema mappingFirefly = JSchema.Parse(GetMappingFirefly(eventName, version));

            // Validate that the incoming fields conform to the schema
            var jsonString = JsonConvert.SerializeObject(reportingEvent.Context);
            // Context is serialized with Json.NET first, so the schema sees the same JSON shape a
            // caller would send; a null Context becomes "null", which JObject.Parse rejects by
            // throwing.
            bool isValid = ValidateJsonAgainstSchema(jsonString, mappingFirefly, out var errors);
            if (!isValid)
            {
                pcDjnngoxvY.Error($"Event validation failed for event: {eventName}.\n" +
                    $"Validation failed because of a mismatch between the event fields and the schema properties. Event fields: {jsonString}.\n" +
                    $"Failure reasons: {String.Join(", ", errors)}.");

                // Always send the event even if it is not valid.
                SendBiEventValidationError(reportingEvent, errors);
            }

            // Built after any validation error event, with its own agent attributes, so the error
            // event and this event get different UniqueEventIds.
            var rEvent = new BiGeneralEvent
            {
                AgentCommon = BuildAgentCommonAttributes(reportingEvent),
                EventType = eventName
            };

            // Filter out incoming event data by using Schema
            foreach (var field in reportingEvent.Context)
            {
                // Converts each entry against the top-level schema; entries that fail are skipped,
                // so an invalid event is still sent with its convertible fields only.
                if (TryConvertJsonValue(field.Key, field.Value, mappingFirefly, out var protoValue))
                    rEvent.Fields.Add(field.Key, protoValue);
            }

            // Only this send's result is returned; the summary from SendBiEventValidationError is
            // not used.
            var response = _agentServiceClient.ABwjRmJ4YgR(rEvent);
            return BuildSendResultMessage(response, !string.IsNullOrEmpty(eventName) ? eventName : "BiGeneralEvent",
                JsonConvert.SerializeObject(rEvent));
        }

        /// <summary>
        /// Sends a BiGeneralErrorEvent carrying the agent attributes and the event name through
        /// vpdjRM1EQTc; its summary falls back to "BiGeneralErrorEvent" when the name is empty.
        /// </summary>
        private string SendBiEventValidationError(ReportingEvent reportingEvent, IList<string> validationErrors)
        {
            var rEvent = new BiGeneralErrorEvent
            {
                AgentCommon = BuildAgentCommonAttributes(reportingEvent),
                EventType = reportingEvent.EventName
            };

            var validationErrorsJson = new Dictionary<string, Google.Protobuf.WellKnownTypes.Value>
            {
                { "ValidationErrors", Google.Protobuf.WellKnownTypes.Value.ForString(string.Join(", ", validationErrors)) }
            };

            var response = _agentServiceClient.vpdjRM1EQTc(rEvent);
            return BuildSendResultMessage(response, !string.IsNullOrEmpty(reportingEvent.EventName) ? reportingEvent.EventName : "BiGeneralErrorEvent",
                JsonConvert.SerializeObject(rEvent));
        }
    }
}
