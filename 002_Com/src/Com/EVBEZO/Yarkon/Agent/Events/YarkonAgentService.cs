#pragma warning disable 0414, 1591
#region Designer generated code

using grpc = global::Grpc.Core;

namespace Com.EVBEZO.Yarkon.Agent.Events {
  public static partial class YarkonAgentService
  {
    /// <summary>
    /// This string and a method name together make each call's wire path, "/" + service + "/" +
    /// method. For example, the ping call goes to
    /// "/com.evbezo.yarkon.agent.events.YarkonAgentService/SendNetworkPingEvent". It must match
    /// the package and service name the server registers, in this lowercase form rather than the
    /// casing of the C# namespace. If it differs, the server cannot route any call below. It is
    /// declared first because static field initializers in one file run top to bottom, and every
    /// Method field reads it.
    /// </summary>
    static readonly string __ServiceName = "com.evbezo.yarkon.agent.events.YarkonAgentService";

    /// <summary>
    /// The marshaller serializes through the shared __Helper_SerializeMessage. Its deserializer
    /// lambda hands __Helper_DeserializeMessage this type's Parser, so one helper pair can rebuild
    /// any message as long as each marshaller names its own Parser. This one carries
    /// SupportSupportRunTroubleshootingCompleted for the single troubleshooting-completed call. The
    /// GeneratedCode attribute, with a tool name and a null version, marks the field as tool output
    /// for analyzers.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Com.EVBEZO.Yarkon.Agent.Events.SupportSupportRunTroubleshootingCompleted> __Marshaller_com_evbezo_yarkon_agent_events_SupportSupportRunTroubleshootingCompleted = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Com.EVBEZO.Yarkon.Agent.Events.SupportSupportRunTroubleshootingCompleted.Parser));
    /// <summary>
    /// Every single-event call in this service shares this one reply marshaller, because they all
    /// answer with the common YarkonReply from the Com.EVBEZO.Yarkon.Common namespace. Any change
    /// to that message's shape therefore reaches every single-event call at once.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Com.EVBEZO.Yarkon.Common.YarkonReply> __Marshaller_com_evbezo_yarkon_common_YarkonReply = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Com.EVBEZO.Yarkon.Common.YarkonReply.Parser));
    /// <summary>
    /// This is the request marshaller for the batch form, read only by
    /// __Method_SendSupportSupportRunTroubleshootingCompletedEventList. It captures the List type's
    /// own Parser, not the single type's. The two are distinct message types, so each needs its own
    /// decoder even though the serializer is the same.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Com.EVBEZO.Yarkon.Agent.Events.SupportSupportRunTroubleshootingCompletedList> __Marshaller_com_evbezo_yarkon_agent_events_SupportSupportRunTroubleshootingCompletedList = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Com.EVBEZO.Yarkon.Agent.Events.SupportSupportRunTroubleshootingCompletedList.Parser));
    /// <summary>
    /// Every ...EventList call in this file answers through this one marshaller, and no single-form
    /// call uses it. Like YarkonReply, it comes from Com.EVBEZO.Yarkon.Common, so a shape change
    /// there reaches all the List calls at once, for example both SendNetworkPingEventList and
    /// SendSdpLoginEventList.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Com.EVBEZO.Yarkon.Common.YarkonReplyList> __Marshaller_com_evbezo_yarkon_common_YarkonReplyList = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Com.EVBEZO.Yarkon.Common.YarkonReplyList.Parser));
    /// <summary>
    /// This feeds __Method_SendNetworkConnectAppInitiatedEvent. Connect events are split by who
    /// started them: this type covers the app-initiated case and NetworkConnectUserInitiated the
    /// user-initiated one. Each has its own marshaller, and each reaches the server under a
    /// different method name.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Com.EVBEZO.Yarkon.Agent.Events.NetworkConnectAppInitiated> __Marshaller_com_evbezo_yarkon_agent_events_NetworkConnectAppInitiated = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Com.EVBEZO.Yarkon.Agent.Events.NetworkConnectAppInitiated.Parser));
    /// <summary>
    /// Its only reader is __Method_SendNetworkConnectAppInitiatedEventList, whose path is
    /// "/com.evbezo.yarkon.agent.events.YarkonAgentService/SendNetworkConnectAppInitiatedEventList".
    /// The List type has a Parser of its own, so the batch call cannot reuse the single-event
    /// marshaller above even though both share the serializer.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Com.EVBEZO.Yarkon.Agent.Events.NetworkConnectAppInitiatedList> __Marshaller_com_evbezo_yarkon_agent_events_NetworkConnectAppInitiatedList = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Com.EVBEZO.Yarkon.Agent.Events.NetworkConnectAppInitiatedList.Parser));
    /// <summary>
    /// This is the request marshaller for the always-on enable event. Its disable twin,
    /// SettingsNetworkDisableAlwaysOn, is declared much further down with its own marshaller, so
    /// each direction is decoded with a different Parser and reaches the server under a different
    /// method name.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Com.EVBEZO.Yarkon.Agent.Events.SettingsNetworkEnableAlwaysOn> __Marshaller_com_evbezo_yarkon_agent_events_SettingsNetworkEnableAlwaysOn = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Com.EVBEZO.Yarkon.Agent.Events.SettingsNetworkEnableAlwaysOn.Parser));
    /// <summary>
    /// This decodes SettingsNetworkEnableAlwaysOnList for the batch call
    /// "SendSettingsNetworkEnableAlwaysOnEventList". The field name turns the proto package into
    /// underscores, com_evbezo_yarkon_agent_events, and appends the type name. The Method field
    /// refers to it by that exact name, so a rename has to be carried to its one reader.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Com.EVBEZO.Yarkon.Agent.Events.SettingsNetworkEnableAlwaysOnList> __Marshaller_com_evbezo_yarkon_agent_events_SettingsNetworkEnableAlwaysOnList = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Com.EVBEZO.Yarkon.Agent.Events.SettingsNetworkEnableAlwaysOnList.Parser));
    /// <summary>
    /// This is used by the single call that reports trusted networks being turned off. Trusted
    /// networks appear in four message types here: enable, disable, added and removed. Each has its
    /// own single and List marshaller, so eight marshallers in all serve that feature.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Com.EVBEZO.Yarkon.Agent.Events.SettingsNetworkDisableTrustedNetworks> __Marshaller_com_evbezo_yarkon_agent_events_SettingsNetworkDisableTrustedNetworks = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Com.EVBEZO.Yarkon.Agent.Events.SettingsNetworkDisableTrustedNetworks.Parser));
    /// <summary>
    /// This is the batch decoder for the trusted-networks disable event, read by
    /// __Method_SendSettingsNetworkDisableTrustedNetworksEventList. The reply for that call still
    /// goes through the shared YarkonReplyList marshaller, so only the request side is specific to
    /// this feature.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Com.EVBEZO.Yarkon.Agent.Events.SettingsNetworkDisableTrustedNetworksList> __Marshaller_com_evbezo_yarkon_agent_events_SettingsNetworkDisableTrustedNetworksList = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Com.EVBEZO.Yarkon.Agent.Events.SettingsNetworkDisableTrustedNetworksList.Parser));
    /// <summary>
    /// This carries SettingsNetworkEnableTrustedNetworks, the enable side of the pair declared just
    /// above. Enable and disable are different message types rather than one type with a flag, so
    /// each has a Parser of its own and a pair of calls of its own.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Com.EVBEZO.Yarkon.Agent.Events.SettingsNetworkEnableTrustedNetworks> __Marshaller_com_evbezo_yarkon_agent_events_SettingsNetworkEnableTrustedNetworks = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Com.EVBEZO.Yarkon.Agent.Events.SettingsNetworkEnableTrustedNetworks.Parser));
    /// <summary>
    /// This is read by __Method_SendSettingsNetworkEnableTrustedNetworksEventList, path
    /// "/com.evbezo.yarkon.agent.events.YarkonAgentService/SendSettingsNetworkEnableTrustedNetworksEventList".
    /// Only the message type differs from the neighbouring List marshallers; the Create call and
    /// its two helpers are the same throughout.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Com.EVBEZO.Yarkon.Agent.Events.SettingsNetworkEnableTrustedNetworksList> __Marshaller_com_evbezo_yarkon_agent_events_SettingsNetworkEnableTrustedNetworksList = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Com.EVBEZO.Yarkon.Agent.Events.SettingsNetworkEnableTrustedNetworksList.Parser));
    /// <summary>
    /// This is the first of the notification-settings pair; SettingsGeneralEnableNotifications sits
    /// near the end of this block. The marshaller block lists types in the same order as the Method
    /// fields below rather than grouping them by feature, so partners such as enable and disable
    /// can sit far apart.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Com.EVBEZO.Yarkon.Agent.Events.SettingsGeneralDisableNotifications> __Marshaller_com_evbezo_yarkon_agent_events_SettingsGeneralDisableNotifications = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Com.EVBEZO.Yarkon.Agent.Events.SettingsGeneralDisableNotifications.Parser));
    /// <summary>
    /// This is the batch decoder for notifications being disabled. Its call is named
    /// SendSettingsGeneralDisableNotificationsEventList, that is, "Send" plus the type stem plus
    /// "EventList". That pattern holds for every List call here except the VpnConnection and
    /// AuthorizationErrors ones.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Com.EVBEZO.Yarkon.Agent.Events.SettingsGeneralDisableNotificationsList> __Marshaller_com_evbezo_yarkon_agent_events_SettingsGeneralDisableNotificationsList = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Com.EVBEZO.Yarkon.Agent.Events.SettingsGeneralDisableNotificationsList.Parser));
    /// <summary>
    /// This is the request marshaller for the support-chat start event, used by
    /// __Method_SendSupportChatStartEvent. The deserializer is a separate lambda for each
    /// marshaller because each must capture a different Parser. The serializer is passed by name
    /// and is the same for all of them.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Com.EVBEZO.Yarkon.Agent.Events.SupportChatStart> __Marshaller_com_evbezo_yarkon_agent_events_SupportChatStart = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Com.EVBEZO.Yarkon.Agent.Events.SupportChatStart.Parser));
    /// <summary>
    /// Its only reader is __Method_SendSupportChatStartEventList. A client picks between the two
    /// calls by message type. Sending SupportChatStartList goes to the List path and gets a
    /// YarkonReplyList back; sending SupportChatStart goes to the single path and gets one
    /// YarkonReply.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Com.EVBEZO.Yarkon.Agent.Events.SupportChatStartList> __Marshaller_com_evbezo_yarkon_agent_events_SupportChatStartList = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Com.EVBEZO.Yarkon.Agent.Events.SupportChatStartList.Parser));
    /// <summary>
    /// This carries NetworkPing for SendNetworkPingEvent, the call the service-name comment uses as
    /// its example. The field follows the naming rule of the block: the prefix __Marshaller_, then
    /// the package with dots turned to underscores, then the type. That gives
    /// __Marshaller_com_evbezo_yarkon_agent_events_NetworkPing.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Com.EVBEZO.Yarkon.Agent.Events.NetworkPing> __Marshaller_com_evbezo_yarkon_agent_events_NetworkPing = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Com.EVBEZO.Yarkon.Agent.Events.NetworkPing.Parser));
    /// <summary>
    /// This is the batch decoder for __Method_SendNetworkPingEventList, full path
    /// "/com.evbezo.yarkon.agent.events.YarkonAgentService/SendNetworkPingEventList". Appending
    /// "List" to the single method name gives the batch method name here, as it does for each pair
    /// except the two with "Error" in the wire name.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Com.EVBEZO.Yarkon.Agent.Events.NetworkPingList> __Marshaller_com_evbezo_yarkon_agent_events_NetworkPingList = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Com.EVBEZO.Yarkon.Agent.Events.NetworkPingList.Parser));
    /// <summary>
    /// This is used by the update-check call. Updates appear as three event types: CheckForUpdates,
    /// EnableAutomaticUpdates and DisableAutomaticUpdates. Each needs its own marshaller because
    /// each is a separate message type with a separate Parser.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Com.EVBEZO.Yarkon.Agent.Events.SettingsGeneralCheckForUpdates> __Marshaller_com_evbezo_yarkon_agent_events_SettingsGeneralCheckForUpdates = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Com.EVBEZO.Yarkon.Agent.Events.SettingsGeneralCheckForUpdates.Parser));
    /// <summary>
    /// Its only reader is __Method_SendSettingsGeneralCheckForUpdatesEventList, so the two fields
    /// change together. The single-event marshaller above serves the other call of the pair and is
    /// independent of this one.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Com.EVBEZO.Yarkon.Agent.Events.SettingsGeneralCheckForUpdatesList> __Marshaller_com_evbezo_yarkon_agent_events_SettingsGeneralCheckForUpdatesList = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Com.EVBEZO.Yarkon.Agent.Events.SettingsGeneralCheckForUpdatesList.Parser));
    /// <summary>
    /// This serves the analytics-report-off event. Marshaller&lt;T&gt; is generic in the message
    /// type, and the Method constructor requires a Marshaller of its own request type. Handing this
    /// field to the enable call, or to a crash-report call, therefore fails to compile instead of
    /// misrouting at run time.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Com.EVBEZO.Yarkon.Agent.Events.SettingsGeneralDisableSendAnalyticsReport> __Marshaller_com_evbezo_yarkon_agent_events_SettingsGeneralDisableSendAnalyticsReport = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Com.EVBEZO.Yarkon.Agent.Events.SettingsGeneralDisableSendAnalyticsReport.Parser));
    /// <summary>
    /// This is the batch form of the analytics-off event, read by
    /// __Method_SendSettingsGeneralDisableSendAnalyticsReportEventList. Because of its generic
    /// type, it can only be given to a Method whose request type is
    /// SettingsGeneralDisableSendAnalyticsReportList.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Com.EVBEZO.Yarkon.Agent.Events.SettingsGeneralDisableSendAnalyticsReportList> __Marshaller_com_evbezo_yarkon_agent_events_SettingsGeneralDisableSendAnalyticsReportList = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Com.EVBEZO.Yarkon.Agent.Events.SettingsGeneralDisableSendAnalyticsReportList.Parser));
    /// <summary>
    /// This is the Wi-Fi security disable event for the single call;
    /// SettingsNetworkEnableWifiSecurity is its enable partner further down. Both marshallers pass
    /// the same serialize helper, so a change to that helper changes the outgoing bytes for both
    /// directions together.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Com.EVBEZO.Yarkon.Agent.Events.SettingsNetworkDisableWifiSecurity> __Marshaller_com_evbezo_yarkon_agent_events_SettingsNetworkDisableWifiSecurity = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Com.EVBEZO.Yarkon.Agent.Events.SettingsNetworkDisableWifiSecurity.Parser));
    /// <summary>
    /// This is consumed by __Method_SendSettingsNetworkDisableWifiSecurityEventList, path
    /// "/com.evbezo.yarkon.agent.events.YarkonAgentService/SendSettingsNetworkDisableWifiSecurityEventList".
    /// The reply side of that call goes through the shared YarkonReplyList marshaller.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Com.EVBEZO.Yarkon.Agent.Events.SettingsNetworkDisableWifiSecurityList> __Marshaller_com_evbezo_yarkon_agent_events_SettingsNetworkDisableWifiSecurityList = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Com.EVBEZO.Yarkon.Agent.Events.SettingsNetworkDisableWifiSecurityList.Parser));
    /// <summary>
    /// This covers the successful registration outcome. Device registration spans three types here:
    /// DeviceRegister, DeviceRegisterSuccess and DeviceRegisterFailed. All three answer with
    /// YarkonReply, so the server tells them apart by the method name in the path and by the
    /// request type.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Com.EVBEZO.Yarkon.Agent.Events.DeviceRegisterSuccess> __Marshaller_com_evbezo_yarkon_agent_events_DeviceRegisterSuccess = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Com.EVBEZO.Yarkon.Agent.Events.DeviceRegisterSuccess.Parser));
    /// <summary>
    /// Its only reader is __Method_SendDeviceRegisterSuccessEventList. The lambda reads
    /// DeviceRegisterSuccessList.Parser each time it runs, not once when the marshaller is created,
    /// because the property access sits inside the lambda body.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Com.EVBEZO.Yarkon.Agent.Events.DeviceRegisterSuccessList> __Marshaller_com_evbezo_yarkon_agent_events_DeviceRegisterSuccessList = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Com.EVBEZO.Yarkon.Agent.Events.DeviceRegisterSuccessList.Parser));
    /// <summary>
    /// This carries the auto-launch-off event through
    /// __Method_SendSettingsGeneralDisableAutoLaunchEvent. Its enable partner,
    /// SettingsGeneralEnableAutoLaunch, appears later in this block. Like every marshaller here it
    /// is static readonly, so one instance serves every call for the lifetime of the type.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Com.EVBEZO.Yarkon.Agent.Events.SettingsGeneralDisableAutoLaunch> __Marshaller_com_evbezo_yarkon_agent_events_SettingsGeneralDisableAutoLaunch = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Com.EVBEZO.Yarkon.Agent.Events.SettingsGeneralDisableAutoLaunch.Parser));
    /// <summary>
    /// This is the batch decoder for auto-launch off, read by
    /// __Method_SendSettingsGeneralDisableAutoLaunchEventList. The method string of that call is
    /// "SendSettingsGeneralDisableAutoLaunchEventList", and the server must register the same
    /// string.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Com.EVBEZO.Yarkon.Agent.Events.SettingsGeneralDisableAutoLaunchList> __Marshaller_com_evbezo_yarkon_agent_events_SettingsGeneralDisableAutoLaunchList = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Com.EVBEZO.Yarkon.Agent.Events.SettingsGeneralDisableAutoLaunchList.Parser));
    /// <summary>
    /// This covers the failed registration outcome. It is distinct from DeviceDpcFailed, which has
    /// its own marshaller and calls, so the two failures never share a path.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Com.EVBEZO.Yarkon.Agent.Events.DeviceRegisterFailed> __Marshaller_com_evbezo_yarkon_agent_events_DeviceRegisterFailed = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Com.EVBEZO.Yarkon.Agent.Events.DeviceRegisterFailed.Parser));
    /// <summary>
    /// This is read by __Method_SendDeviceRegisterFailedEventList. The type name and the field
    /// suffix match exactly, DeviceRegisterFailedList in both, so searching for the field name
    /// finds the one Method that uses it.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Com.EVBEZO.Yarkon.Agent.Events.DeviceRegisterFailedList> __Marshaller_com_evbezo_yarkon_agent_events_DeviceRegisterFailedList = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Com.EVBEZO.Yarkon.Agent.Events.DeviceRegisterFailedList.Parser));
    /// <summary>
    /// This is the URL-block event, paired with TrafficSwgUrlWarn for the warn case. Block and warn
    /// are separate message types, so each has its own marshaller, its own pair of Method fields
    /// and its own paths.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Com.EVBEZO.Yarkon.Agent.Events.TrafficSwgUrlBlock> __Marshaller_com_evbezo_yarkon_agent_events_TrafficSwgUrlBlock = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Com.EVBEZO.Yarkon.Agent.Events.TrafficSwgUrlBlock.Parser));
    /// <summary>
    /// This is the batch decoder for URL blocks, consumed by
    /// __Method_SendTrafficSwgUrlBlockEventList, path
    /// "/com.evbezo.yarkon.agent.events.YarkonAgentService/SendTrafficSwgUrlBlockEventList".
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Com.EVBEZO.Yarkon.Agent.Events.TrafficSwgUrlBlockList> __Marshaller_com_evbezo_yarkon_agent_events_TrafficSwgUrlBlockList = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Com.EVBEZO.Yarkon.Agent.Events.TrafficSwgUrlBlockList.Parser));
    /// <summary>
    /// This serves the start-minimized-off event; its enable partner is
    /// SettingsGeneralEnableStartMinimized, declared later. The general settings use separate
    /// Enable and Disable types for each option (auto-launch, start minimized, connect on launch,
    /// notifications, analytics, crash reports, automatic updates), and each type has its own
    /// marshaller.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Com.EVBEZO.Yarkon.Agent.Events.SettingsGeneralDisableStartMinimized> __Marshaller_com_evbezo_yarkon_agent_events_SettingsGeneralDisableStartMinimized = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Com.EVBEZO.Yarkon.Agent.Events.SettingsGeneralDisableStartMinimized.Parser));
    /// <summary>
    /// Its only reader is __Method_SendSettingsGeneralDisableStartMinimizedEventList, path
    /// "/com.evbezo.yarkon.agent.events.YarkonAgentService/SendSettingsGeneralDisableStartMinimizedEventList".
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Com.EVBEZO.Yarkon.Agent.Events.SettingsGeneralDisableStartMinimizedList> __Marshaller_com_evbezo_yarkon_agent_events_SettingsGeneralDisableStartMinimizedList = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Com.EVBEZO.Yarkon.Agent.Events.SettingsGeneralDisableStartMinimizedList.Parser));
    /// <summary>
    /// This carries the automatic-updates-off event. It is one of the three update-related types;
    /// the plain update check has a separate type, SettingsGeneralCheckForUpdates, and a separate
    /// marshaller near the top of the block.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Com.EVBEZO.Yarkon.Agent.Events.SettingsGeneralDisableAutomaticUpdates> __Marshaller_com_evbezo_yarkon_agent_events_SettingsGeneralDisableAutomaticUpdates = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Com.EVBEZO.Yarkon.Agent.Events.SettingsGeneralDisableAutomaticUpdates.Parser));
    /// <summary>
    /// This is the batch decoder read by
    /// __Method_SendSettingsGeneralDisableAutomaticUpdatesEventList. The reply marshaller for that
    /// call is the shared YarkonReplyList one, so only this request side is particular to automatic
    /// updates.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Com.EVBEZO.Yarkon.Agent.Events.SettingsGeneralDisableAutomaticUpdatesList> __Marshaller_com_evbezo_yarkon_agent_events_SettingsGeneralDisableAutomaticUpdatesList = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Com.EVBEZO.Yarkon.Agent.Events.SettingsGeneralDisableAutomaticUpdatesList.Parser));
    /// <summary>
    /// This covers the troubleshooting-failed event. Troubleshooting has three outcome types,
    /// Start, Completed and Failed, and each type name begins with "SupportSupport". The field
    /// names and method strings keep that doubled word, so a search for "SupportRunTroubleshooting"
    /// alone finds all three.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Com.EVBEZO.Yarkon.Agent.Events.SupportSupportRunTroubleshootingFailed> __Marshaller_com_evbezo_yarkon_agent_events_SupportSupportRunTroubleshootingFailed = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Com.EVBEZO.Yarkon.Agent.Events.SupportSupportRunTroubleshootingFailed.Parser));
    /// <summary>
    /// Its only reader is __Method_SendSupportSupportRunTroubleshootingFailedEventList, whose
    /// method string also keeps the doubled "Support":
    /// "SendSupportSupportRunTroubleshootingFailedEventList".
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Com.EVBEZO.Yarkon.Agent.Events.SupportSupportRunTroubleshootingFailedList> __Marshaller_com_evbezo_yarkon_agent_events_SupportSupportRunTroubleshootingFailedList = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Com.EVBEZO.Yarkon.Agent.Events.SupportSupportRunTroubleshootingFailedList.Parser));
    /// <summary>
    /// This carries DeviceDpcFailed for __Method_SendDeviceDpcFailedEvent. It is a separate type
    /// from DeviceRegisterFailed, so the two failures are decoded with different Parsers and reach
    /// different paths.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Com.EVBEZO.Yarkon.Agent.Events.DeviceDpcFailed> __Marshaller_com_evbezo_yarkon_agent_events_DeviceDpcFailed = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Com.EVBEZO.Yarkon.Agent.Events.DeviceDpcFailed.Parser));
    /// <summary>
    /// This is the batch decoder for DeviceDpcFailedList, read by
    /// __Method_SendDeviceDpcFailedEventList, path
    /// "/com.evbezo.yarkon.agent.events.YarkonAgentService/SendDeviceDpcFailedEventList".
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Com.EVBEZO.Yarkon.Agent.Events.DeviceDpcFailedList> __Marshaller_com_evbezo_yarkon_agent_events_DeviceDpcFailedList = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Com.EVBEZO.Yarkon.Agent.Events.DeviceDpcFailedList.Parser));
    /// <summary>
    /// This serves the event for one trusted network being removed. It differs from the
    /// trusted-networks enable and disable types, which toggle the feature as a whole, and from the
    /// Added type declared later.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Com.EVBEZO.Yarkon.Agent.Events.SettingsNetworkTrustedNetworkRemoved> __Marshaller_com_evbezo_yarkon_agent_events_SettingsNetworkTrustedNetworkRemoved = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Com.EVBEZO.Yarkon.Agent.Events.SettingsNetworkTrustedNetworkRemoved.Parser));
    /// <summary>
    /// This is consumed by __Method_SendSettingsNetworkTrustedNetworkRemovedEventList. Its generic
    /// type, SettingsNetworkTrustedNetworkRemovedList, keeps it from being passed to the Added List
    /// call by mistake.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Com.EVBEZO.Yarkon.Agent.Events.SettingsNetworkTrustedNetworkRemovedList> __Marshaller_com_evbezo_yarkon_agent_events_SettingsNetworkTrustedNetworkRemovedList = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Com.EVBEZO.Yarkon.Agent.Events.SettingsNetworkTrustedNetworkRemovedList.Parser));
    /// <summary>
    /// This carries SystemAwake for the single awake call. Sleep has its own type, SystemSleep, and
    /// several Awake... types near the end of the block also have marshallers of their own. Those
    /// later ones have only the single form.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Com.EVBEZO.Yarkon.Agent.Events.SystemAwake> __Marshaller_com_evbezo_yarkon_agent_events_SystemAwake = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Com.EVBEZO.Yarkon.Agent.Events.SystemAwake.Parser));
    /// <summary>
    /// Its only reader is __Method_SendSystemAwakeEventList, path
    /// "/com.evbezo.yarkon.agent.events.YarkonAgentService/SendSystemAwakeEventList". By contrast,
    /// the later Awake... types have no List marshaller.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Com.EVBEZO.Yarkon.Agent.Events.SystemAwakeList> __Marshaller_com_evbezo_yarkon_agent_events_SystemAwakeList = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Com.EVBEZO.Yarkon.Agent.Events.SystemAwakeList.Parser));
    /// <summary>
    /// This serves the Wi-Fi-security-on event, the partner of SettingsNetworkDisableWifiSecurity
    /// higher up. Its Parser is captured by the lambda in the same way as every other request type.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Com.EVBEZO.Yarkon.Agent.Events.SettingsNetworkEnableWifiSecurity> __Marshaller_com_evbezo_yarkon_agent_events_SettingsNetworkEnableWifiSecurity = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Com.EVBEZO.Yarkon.Agent.Events.SettingsNetworkEnableWifiSecurity.Parser));
    /// <summary>
    /// This is the batch decoder read by __Method_SendSettingsNetworkEnableWifiSecurityEventList,
    /// path
    /// "/com.evbezo.yarkon.agent.events.YarkonAgentService/SendSettingsNetworkEnableWifiSecurityEventList".
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Com.EVBEZO.Yarkon.Agent.Events.SettingsNetworkEnableWifiSecurityList> __Marshaller_com_evbezo_yarkon_agent_events_SettingsNetworkEnableWifiSecurityList = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Com.EVBEZO.Yarkon.Agent.Events.SettingsNetworkEnableWifiSecurityList.Parser));
    /// <summary>
    /// This covers the failed login. Login uses four types here: SdpLogin, SdpLoginSuccess,
    /// SdpLoginFailed and SdpSocketDropped. Each has its own single and List marshaller, so the
    /// server learns the outcome from the path as well as from the message.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Com.EVBEZO.Yarkon.Agent.Events.SdpLoginFailed> __Marshaller_com_evbezo_yarkon_agent_events_SdpLoginFailed = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Com.EVBEZO.Yarkon.Agent.Events.SdpLoginFailed.Parser));
    /// <summary>
    /// Its only reader is __Method_SendSdpLoginFailedEventList. The reply comes back through the
    /// shared YarkonReplyList marshaller, like every other batch call.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Com.EVBEZO.Yarkon.Agent.Events.SdpLoginFailedList> __Marshaller_com_evbezo_yarkon_agent_events_SdpLoginFailedList = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Com.EVBEZO.Yarkon.Agent.Events.SdpLoginFailedList.Parser));
    /// <summary>
    /// This carries SettingsProtocolsVpnChanged, the one settings type here under "Protocols"
    /// rather than "General" or "Network". It still follows the same marshaller pattern and the
    /// same service name.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Com.EVBEZO.Yarkon.Agent.Events.SettingsProtocolsVpnChanged> __Marshaller_com_evbezo_yarkon_agent_events_SettingsProtocolsVpnChanged = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Com.EVBEZO.Yarkon.Agent.Events.SettingsProtocolsVpnChanged.Parser));
    /// <summary>
    /// This is the batch decoder read by __Method_SendSettingsProtocolsVpnChangedEventList, path
    /// "/com.evbezo.yarkon.agent.events.YarkonAgentService/SendSettingsProtocolsVpnChangedEventList".
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Com.EVBEZO.Yarkon.Agent.Events.SettingsProtocolsVpnChangedList> __Marshaller_com_evbezo_yarkon_agent_events_SettingsProtocolsVpnChangedList = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Com.EVBEZO.Yarkon.Agent.Events.SettingsProtocolsVpnChangedList.Parser));
    /// <summary>
    /// This serves the user-initiated disconnect. Disconnects are split three ways by message type:
    /// user initiated, app initiated, and keep-alive failed, which is declared among the
    /// single-form types at the end. Each has a marshaller of its own.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Com.EVBEZO.Yarkon.Agent.Events.NetworkDisconnectUserInitiated> __Marshaller_com_evbezo_yarkon_agent_events_NetworkDisconnectUserInitiated = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Com.EVBEZO.Yarkon.Agent.Events.NetworkDisconnectUserInitiated.Parser));
    /// <summary>
    /// Its only reader is __Method_SendNetworkDisconnectUserInitiatedEventList. No batch form
    /// exists for the keep-alive disconnect, so this List type and the app-initiated one are the
    /// only batch disconnect types.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Com.EVBEZO.Yarkon.Agent.Events.NetworkDisconnectUserInitiatedList> __Marshaller_com_evbezo_yarkon_agent_events_NetworkDisconnectUserInitiatedList = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Com.EVBEZO.Yarkon.Agent.Events.NetworkDisconnectUserInitiatedList.Parser));
    /// <summary>
    /// This carries the connect-on-launch-off event; SettingsGeneralEnableConnectOnLaunch is its
    /// enable partner later in the block.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Com.EVBEZO.Yarkon.Agent.Events.SettingsGeneralDisableConnectOnLaunch> __Marshaller_com_evbezo_yarkon_agent_events_SettingsGeneralDisableConnectOnLaunch = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Com.EVBEZO.Yarkon.Agent.Events.SettingsGeneralDisableConnectOnLaunch.Parser));
    /// <summary>
    /// This is the batch decoder for connect-on-launch off, read by
    /// __Method_SendSettingsGeneralDisableConnectOnLaunchEventList, path
    /// "/com.evbezo.yarkon.agent.events.YarkonAgentService/SendSettingsGeneralDisableConnectOnLaunchEventList".
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Com.EVBEZO.Yarkon.Agent.Events.SettingsGeneralDisableConnectOnLaunchList> __Marshaller_com_evbezo_yarkon_agent_events_SettingsGeneralDisableConnectOnLaunchList = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Com.EVBEZO.Yarkon.Agent.Events.SettingsGeneralDisableConnectOnLaunchList.Parser));
    /// <summary>
    /// This serves the workspace launch event. Workspace events use three types here, Launch,
    /// Logout and WebAuthSuccess, each with a separate marshaller and Parser.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Com.EVBEZO.Yarkon.Agent.Events.WorkspaceLaunch> __Marshaller_com_evbezo_yarkon_agent_events_WorkspaceLaunch = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Com.EVBEZO.Yarkon.Agent.Events.WorkspaceLaunch.Parser));
    /// <summary>
    /// Its only reader is __Method_SendWorkspaceLaunchEventList, path
    /// "/com.evbezo.yarkon.agent.events.YarkonAgentService/SendWorkspaceLaunchEventList".
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Com.EVBEZO.Yarkon.Agent.Events.WorkspaceLaunchList> __Marshaller_com_evbezo_yarkon_agent_events_WorkspaceLaunchList = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Com.EVBEZO.Yarkon.Agent.Events.WorkspaceLaunchList.Parser));
    /// <summary>
    /// This carries the successful connect outcome. NetworkConnectFailure is its failure
    /// counterpart, and the connect start is split into app-initiated and user-initiated types, so
    /// four connect types each have their own marshaller.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Com.EVBEZO.Yarkon.Agent.Events.NetworkConnectSuccess> __Marshaller_com_evbezo_yarkon_agent_events_NetworkConnectSuccess = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Com.EVBEZO.Yarkon.Agent.Events.NetworkConnectSuccess.Parser));
    /// <summary>
    /// This is the batch decoder read by __Method_SendNetworkConnectSuccessEventList. The captured
    /// Parser belongs to NetworkConnectSuccessList, not NetworkConnectSuccess, even though the
    /// field names differ only by the final "List".
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Com.EVBEZO.Yarkon.Agent.Events.NetworkConnectSuccessList> __Marshaller_com_evbezo_yarkon_agent_events_NetworkConnectSuccessList = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Com.EVBEZO.Yarkon.Agent.Events.NetworkConnectSuccessList.Parser));
    /// <summary>
    /// This serves the auto-launch-on event, the partner of SettingsGeneralDisableAutoLaunch near
    /// the top of the block.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Com.EVBEZO.Yarkon.Agent.Events.SettingsGeneralEnableAutoLaunch> __Marshaller_com_evbezo_yarkon_agent_events_SettingsGeneralEnableAutoLaunch = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Com.EVBEZO.Yarkon.Agent.Events.SettingsGeneralEnableAutoLaunch.Parser));
    /// <summary>
    /// Its only reader is __Method_SendSettingsGeneralEnableAutoLaunchEventList, path
    /// "/com.evbezo.yarkon.agent.events.YarkonAgentService/SendSettingsGeneralEnableAutoLaunchEventList".
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Com.EVBEZO.Yarkon.Agent.Events.SettingsGeneralEnableAutoLaunchList> __Marshaller_com_evbezo_yarkon_agent_events_SettingsGeneralEnableAutoLaunchList = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Com.EVBEZO.Yarkon.Agent.Events.SettingsGeneralEnableAutoLaunchList.Parser));
    /// <summary>
    /// This carries the failed connect outcome. It is separate from
    /// NetworkVpnReconnectAttemptsFailed and NetworkVpnProbeFailed, which are single-form types
    /// declared near the end of the block.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Com.EVBEZO.Yarkon.Agent.Events.NetworkConnectFailure> __Marshaller_com_evbezo_yarkon_agent_events_NetworkConnectFailure = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Com.EVBEZO.Yarkon.Agent.Events.NetworkConnectFailure.Parser));
    /// <summary>
    /// This is the batch decoder for connect failures, read by
    /// __Method_SendNetworkConnectFailureEventList, path
    /// "/com.evbezo.yarkon.agent.events.YarkonAgentService/SendNetworkConnectFailureEventList".
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Com.EVBEZO.Yarkon.Agent.Events.NetworkConnectFailureList> __Marshaller_com_evbezo_yarkon_agent_events_NetworkConnectFailureList = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Com.EVBEZO.Yarkon.Agent.Events.NetworkConnectFailureList.Parser));
    /// <summary>
    /// This serves the analytics-report-on event, the partner of
    /// SettingsGeneralDisableSendAnalyticsReport. The crash-report pair uses the same
    /// Enable/Disable naming with separate types.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Com.EVBEZO.Yarkon.Agent.Events.SettingsGeneralEnableSendAnalyticsReport> __Marshaller_com_evbezo_yarkon_agent_events_SettingsGeneralEnableSendAnalyticsReport = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Com.EVBEZO.Yarkon.Agent.Events.SettingsGeneralEnableSendAnalyticsReport.Parser));
    /// <summary>
    /// Its only reader is __Method_SendSettingsGeneralEnableSendAnalyticsReportEventList, path
    /// "/com.evbezo.yarkon.agent.events.YarkonAgentService/SendSettingsGeneralEnableSendAnalyticsReportEventList".
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Com.EVBEZO.Yarkon.Agent.Events.SettingsGeneralEnableSendAnalyticsReportList> __Marshaller_com_evbezo_yarkon_agent_events_SettingsGeneralEnableSendAnalyticsReportList = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Com.EVBEZO.Yarkon.Agent.Events.SettingsGeneralEnableSendAnalyticsReportList.Parser));
    /// <summary>
    /// This carries the URL-warn event, the counterpart of TrafficSwgUrlBlock. A URL event thus
    /// reaches the server under one of two method names, chosen by which message type the sender
    /// builds.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Com.EVBEZO.Yarkon.Agent.Events.TrafficSwgUrlWarn> __Marshaller_com_evbezo_yarkon_agent_events_TrafficSwgUrlWarn = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Com.EVBEZO.Yarkon.Agent.Events.TrafficSwgUrlWarn.Parser));
    /// <summary>
    /// This is the batch decoder read by __Method_SendTrafficSwgUrlWarnEventList, path
    /// "/com.evbezo.yarkon.agent.events.YarkonAgentService/SendTrafficSwgUrlWarnEventList".
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Com.EVBEZO.Yarkon.Agent.Events.TrafficSwgUrlWarnList> __Marshaller_com_evbezo_yarkon_agent_events_TrafficSwgUrlWarnList = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Com.EVBEZO.Yarkon.Agent.Events.TrafficSwgUrlWarnList.Parser));
    /// <summary>
    /// This serves the choose-network event for __Method_SendNetworkChooseNetworkEvent. Nothing
    /// else in the file reads this field.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Com.EVBEZO.Yarkon.Agent.Events.NetworkChooseNetwork> __Marshaller_com_evbezo_yarkon_agent_events_NetworkChooseNetwork = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Com.EVBEZO.Yarkon.Agent.Events.NetworkChooseNetwork.Parser));
    /// <summary>
    /// Its only reader is __Method_SendNetworkChooseNetworkEventList, path
    /// "/com.evbezo.yarkon.agent.events.YarkonAgentService/SendNetworkChooseNetworkEventList".
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Com.EVBEZO.Yarkon.Agent.Events.NetworkChooseNetworkList> __Marshaller_com_evbezo_yarkon_agent_events_NetworkChooseNetworkList = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Com.EVBEZO.Yarkon.Agent.Events.NetworkChooseNetworkList.Parser));
    /// <summary>
    /// This carries the event for one trusted network being added;
    /// SettingsNetworkTrustedNetworkRemoved is the removal counterpart higher up. Both differ from
    /// the enable and disable types for the feature as a whole.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Com.EVBEZO.Yarkon.Agent.Events.SettingsNetworkTrustedNetworkAdded> __Marshaller_com_evbezo_yarkon_agent_events_SettingsNetworkTrustedNetworkAdded = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Com.EVBEZO.Yarkon.Agent.Events.SettingsNetworkTrustedNetworkAdded.Parser));
    /// <summary>
    /// This is the batch decoder read by __Method_SendSettingsNetworkTrustedNetworkAddedEventList,
    /// path
    /// "/com.evbezo.yarkon.agent.events.YarkonAgentService/SendSettingsNetworkTrustedNetworkAddedEventList".
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Com.EVBEZO.Yarkon.Agent.Events.SettingsNetworkTrustedNetworkAddedList> __Marshaller_com_evbezo_yarkon_agent_events_SettingsNetworkTrustedNetworkAddedList = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Com.EVBEZO.Yarkon.Agent.Events.SettingsNetworkTrustedNetworkAddedList.Parser));
    /// <summary>
    /// This serves the successful login outcome, one of the four login-related types. SdpLogin
    /// itself, for the attempt, is declared further down.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Com.EVBEZO.Yarkon.Agent.Events.SdpLoginSuccess> __Marshaller_com_evbezo_yarkon_agent_events_SdpLoginSuccess = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Com.EVBEZO.Yarkon.Agent.Events.SdpLoginSuccess.Parser));
    /// <summary>
    /// Its only reader is __Method_SendSdpLoginSuccessEventList, path
    /// "/com.evbezo.yarkon.agent.events.YarkonAgentService/SendSdpLoginSuccessEventList".
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Com.EVBEZO.Yarkon.Agent.Events.SdpLoginSuccessList> __Marshaller_com_evbezo_yarkon_agent_events_SdpLoginSuccessList = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Com.EVBEZO.Yarkon.Agent.Events.SdpLoginSuccessList.Parser));
    /// <summary>
    /// This carries the troubleshooting-start event, the first of the Start, Completed and Failed
    /// trio. Its marshaller comes after the other two in this block because the block follows
    /// Method order, not the order of the flow the names describe.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Com.EVBEZO.Yarkon.Agent.Events.SupportSupportRunTroubleshootingStart> __Marshaller_com_evbezo_yarkon_agent_events_SupportSupportRunTroubleshootingStart = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Com.EVBEZO.Yarkon.Agent.Events.SupportSupportRunTroubleshootingStart.Parser));
    /// <summary>
    /// This is the batch decoder read by
    /// __Method_SendSupportSupportRunTroubleshootingStartEventList, whose method string keeps the
    /// doubled word: "SendSupportSupportRunTroubleshootingStartEventList".
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Com.EVBEZO.Yarkon.Agent.Events.SupportSupportRunTroubleshootingStartList> __Marshaller_com_evbezo_yarkon_agent_events_SupportSupportRunTroubleshootingStartList = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Com.EVBEZO.Yarkon.Agent.Events.SupportSupportRunTroubleshootingStartList.Parser));
    /// <summary>
    /// This serves the dropped-socket event for __Method_SendSdpSocketDroppedEvent. It shares the
    /// "Sdp" prefix with the login types but is its own message type with its own Parser.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Com.EVBEZO.Yarkon.Agent.Events.SdpSocketDropped> __Marshaller_com_evbezo_yarkon_agent_events_SdpSocketDropped = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Com.EVBEZO.Yarkon.Agent.Events.SdpSocketDropped.Parser));
    /// <summary>
    /// Its only reader is __Method_SendSdpSocketDroppedEventList, path
    /// "/com.evbezo.yarkon.agent.events.YarkonAgentService/SendSdpSocketDroppedEventList".
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Com.EVBEZO.Yarkon.Agent.Events.SdpSocketDroppedList> __Marshaller_com_evbezo_yarkon_agent_events_SdpSocketDroppedList = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Com.EVBEZO.Yarkon.Agent.Events.SdpSocketDroppedList.Parser));
    /// <summary>
    /// This carries the start-minimized-on event, the partner of
    /// SettingsGeneralDisableStartMinimized.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Com.EVBEZO.Yarkon.Agent.Events.SettingsGeneralEnableStartMinimized> __Marshaller_com_evbezo_yarkon_agent_events_SettingsGeneralEnableStartMinimized = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Com.EVBEZO.Yarkon.Agent.Events.SettingsGeneralEnableStartMinimized.Parser));
    /// <summary>
    /// This is the batch decoder read by __Method_SendSettingsGeneralEnableStartMinimizedEventList,
    /// path
    /// "/com.evbezo.yarkon.agent.events.YarkonAgentService/SendSettingsGeneralEnableStartMinimizedEventList".
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Com.EVBEZO.Yarkon.Agent.Events.SettingsGeneralEnableStartMinimizedList> __Marshaller_com_evbezo_yarkon_agent_events_SettingsGeneralEnableStartMinimizedList = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Com.EVBEZO.Yarkon.Agent.Events.SettingsGeneralEnableStartMinimizedList.Parser));
    /// <summary>
    /// This serves the workspace logout event, a separate type from WorkspaceLaunch and
    /// WorkspaceWebAuthSuccess, with its own Parser captured below.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Com.EVBEZO.Yarkon.Agent.Events.WorkspaceLogout> __Marshaller_com_evbezo_yarkon_agent_events_WorkspaceLogout = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Com.EVBEZO.Yarkon.Agent.Events.WorkspaceLogout.Parser));
    /// <summary>
    /// Its only reader is __Method_SendWorkspaceLogoutEventList, path
    /// "/com.evbezo.yarkon.agent.events.YarkonAgentService/SendWorkspaceLogoutEventList".
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Com.EVBEZO.Yarkon.Agent.Events.WorkspaceLogoutList> __Marshaller_com_evbezo_yarkon_agent_events_WorkspaceLogoutList = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Com.EVBEZO.Yarkon.Agent.Events.WorkspaceLogoutList.Parser));
    /// <summary>
    /// This carries the crash-report-on event. SettingsGeneralDisableSendCrashReport, its partner,
    /// is declared near the end of the paired block.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Com.EVBEZO.Yarkon.Agent.Events.SettingsGeneralEnableSendCrashReport> __Marshaller_com_evbezo_yarkon_agent_events_SettingsGeneralEnableSendCrashReport = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Com.EVBEZO.Yarkon.Agent.Events.SettingsGeneralEnableSendCrashReport.Parser));
    /// <summary>
    /// This is the batch decoder read by
    /// __Method_SendSettingsGeneralEnableSendCrashReportEventList, path
    /// "/com.evbezo.yarkon.agent.events.YarkonAgentService/SendSettingsGeneralEnableSendCrashReportEventList".
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Com.EVBEZO.Yarkon.Agent.Events.SettingsGeneralEnableSendCrashReportList> __Marshaller_com_evbezo_yarkon_agent_events_SettingsGeneralEnableSendCrashReportList = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Com.EVBEZO.Yarkon.Agent.Events.SettingsGeneralEnableSendCrashReportList.Parser));
    /// <summary>
    /// This serves the user-guides entry event, the third support-related type family here besides
    /// chat start and troubleshooting.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Com.EVBEZO.Yarkon.Agent.Events.SupportUserGuidesEnter> __Marshaller_com_evbezo_yarkon_agent_events_SupportUserGuidesEnter = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Com.EVBEZO.Yarkon.Agent.Events.SupportUserGuidesEnter.Parser));
    /// <summary>
    /// Its only reader is __Method_SendSupportUserGuidesEnterEventList, path
    /// "/com.evbezo.yarkon.agent.events.YarkonAgentService/SendSupportUserGuidesEnterEventList".
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Com.EVBEZO.Yarkon.Agent.Events.SupportUserGuidesEnterList> __Marshaller_com_evbezo_yarkon_agent_events_SupportUserGuidesEnterList = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Com.EVBEZO.Yarkon.Agent.Events.SupportUserGuidesEnterList.Parser));
    /// <summary>
    /// This carries the connect-on-launch-on event, the partner of
    /// SettingsGeneralDisableConnectOnLaunch higher up.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Com.EVBEZO.Yarkon.Agent.Events.SettingsGeneralEnableConnectOnLaunch> __Marshaller_com_evbezo_yarkon_agent_events_SettingsGeneralEnableConnectOnLaunch = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Com.EVBEZO.Yarkon.Agent.Events.SettingsGeneralEnableConnectOnLaunch.Parser));
    /// <summary>
    /// This is the batch decoder read by
    /// __Method_SendSettingsGeneralEnableConnectOnLaunchEventList, path
    /// "/com.evbezo.yarkon.agent.events.YarkonAgentService/SendSettingsGeneralEnableConnectOnLaunchEventList".
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Com.EVBEZO.Yarkon.Agent.Events.SettingsGeneralEnableConnectOnLaunchList> __Marshaller_com_evbezo_yarkon_agent_events_SettingsGeneralEnableConnectOnLaunchList = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Com.EVBEZO.Yarkon.Agent.Events.SettingsGeneralEnableConnectOnLaunchList.Parser));
    /// <summary>
    /// This serves the notifications-on event, closing the pair opened by
    /// SettingsGeneralDisableNotifications near the top of the block.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Com.EVBEZO.Yarkon.Agent.Events.SettingsGeneralEnableNotifications> __Marshaller_com_evbezo_yarkon_agent_events_SettingsGeneralEnableNotifications = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Com.EVBEZO.Yarkon.Agent.Events.SettingsGeneralEnableNotifications.Parser));
    /// <summary>
    /// Its only reader is __Method_SendSettingsGeneralEnableNotificationsEventList, path
    /// "/com.evbezo.yarkon.agent.events.YarkonAgentService/SendSettingsGeneralEnableNotificationsEventList".
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Com.EVBEZO.Yarkon.Agent.Events.SettingsGeneralEnableNotificationsList> __Marshaller_com_evbezo_yarkon_agent_events_SettingsGeneralEnableNotificationsList = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Com.EVBEZO.Yarkon.Agent.Events.SettingsGeneralEnableNotificationsList.Parser));
    /// <summary>
    /// This carries DeviceRegister, the registration attempt itself. Its Success and Failed outcome
    /// types have marshallers earlier in the block.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Com.EVBEZO.Yarkon.Agent.Events.DeviceRegister> __Marshaller_com_evbezo_yarkon_agent_events_DeviceRegister = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Com.EVBEZO.Yarkon.Agent.Events.DeviceRegister.Parser));
    /// <summary>
    /// This is the batch decoder read by __Method_SendDeviceRegisterEventList, path
    /// "/com.evbezo.yarkon.agent.events.YarkonAgentService/SendDeviceRegisterEventList".
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Com.EVBEZO.Yarkon.Agent.Events.DeviceRegisterList> __Marshaller_com_evbezo_yarkon_agent_events_DeviceRegisterList = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Com.EVBEZO.Yarkon.Agent.Events.DeviceRegisterList.Parser));
    /// <summary>
    /// This serves the automatic-updates-on event, the partner of
    /// SettingsGeneralDisableAutomaticUpdates.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Com.EVBEZO.Yarkon.Agent.Events.SettingsGeneralEnableAutomaticUpdates> __Marshaller_com_evbezo_yarkon_agent_events_SettingsGeneralEnableAutomaticUpdates = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Com.EVBEZO.Yarkon.Agent.Events.SettingsGeneralEnableAutomaticUpdates.Parser));
    /// <summary>
    /// Its only reader is __Method_SendSettingsGeneralEnableAutomaticUpdatesEventList, path
    /// "/com.evbezo.yarkon.agent.events.YarkonAgentService/SendSettingsGeneralEnableAutomaticUpdatesEventList".
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Com.EVBEZO.Yarkon.Agent.Events.SettingsGeneralEnableAutomaticUpdatesList> __Marshaller_com_evbezo_yarkon_agent_events_SettingsGeneralEnableAutomaticUpdatesList = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Com.EVBEZO.Yarkon.Agent.Events.SettingsGeneralEnableAutomaticUpdatesList.Parser));
    /// <summary>
    /// This carries the user-initiated connect, the counterpart of NetworkConnectAppInitiated at
    /// the top of the block.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Com.EVBEZO.Yarkon.Agent.Events.NetworkConnectUserInitiated> __Marshaller_com_evbezo_yarkon_agent_events_NetworkConnectUserInitiated = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Com.EVBEZO.Yarkon.Agent.Events.NetworkConnectUserInitiated.Parser));
    /// <summary>
    /// This is the batch decoder read by __Method_SendNetworkConnectUserInitiatedEventList, path
    /// "/com.evbezo.yarkon.agent.events.YarkonAgentService/SendNetworkConnectUserInitiatedEventList".
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Com.EVBEZO.Yarkon.Agent.Events.NetworkConnectUserInitiatedList> __Marshaller_com_evbezo_yarkon_agent_events_NetworkConnectUserInitiatedList = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Com.EVBEZO.Yarkon.Agent.Events.NetworkConnectUserInitiatedList.Parser));
    /// <summary>
    /// This serves the always-on-off event, closing the pair opened by
    /// SettingsNetworkEnableAlwaysOn as the third request type in the block.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Com.EVBEZO.Yarkon.Agent.Events.SettingsNetworkDisableAlwaysOn> __Marshaller_com_evbezo_yarkon_agent_events_SettingsNetworkDisableAlwaysOn = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Com.EVBEZO.Yarkon.Agent.Events.SettingsNetworkDisableAlwaysOn.Parser));
    /// <summary>
    /// Its only reader is __Method_SendSettingsNetworkDisableAlwaysOnEventList, path
    /// "/com.evbezo.yarkon.agent.events.YarkonAgentService/SendSettingsNetworkDisableAlwaysOnEventList".
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Com.EVBEZO.Yarkon.Agent.Events.SettingsNetworkDisableAlwaysOnList> __Marshaller_com_evbezo_yarkon_agent_events_SettingsNetworkDisableAlwaysOnList = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Com.EVBEZO.Yarkon.Agent.Events.SettingsNetworkDisableAlwaysOnList.Parser));
    /// <summary>
    /// This carries SystemSleep, the counterpart of SystemAwake. Sleep has no follow-up types,
    /// unlike awake, which has several single-form Awake... types at the end of the block.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Com.EVBEZO.Yarkon.Agent.Events.SystemSleep> __Marshaller_com_evbezo_yarkon_agent_events_SystemSleep = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Com.EVBEZO.Yarkon.Agent.Events.SystemSleep.Parser));
    /// <summary>
    /// This is the batch decoder read by __Method_SendSystemSleepEventList, path
    /// "/com.evbezo.yarkon.agent.events.YarkonAgentService/SendSystemSleepEventList".
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Com.EVBEZO.Yarkon.Agent.Events.SystemSleepList> __Marshaller_com_evbezo_yarkon_agent_events_SystemSleepList = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Com.EVBEZO.Yarkon.Agent.Events.SystemSleepList.Parser));
    /// <summary>
    /// This serves the crash-report-off event, the partner of SettingsGeneralEnableSendCrashReport
    /// declared a little higher.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Com.EVBEZO.Yarkon.Agent.Events.SettingsGeneralDisableSendCrashReport> __Marshaller_com_evbezo_yarkon_agent_events_SettingsGeneralDisableSendCrashReport = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Com.EVBEZO.Yarkon.Agent.Events.SettingsGeneralDisableSendCrashReport.Parser));
    /// <summary>
    /// Its only reader is __Method_SendSettingsGeneralDisableSendCrashReportEventList, path
    /// "/com.evbezo.yarkon.agent.events.YarkonAgentService/SendSettingsGeneralDisableSendCrashReportEventList".
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Com.EVBEZO.Yarkon.Agent.Events.SettingsGeneralDisableSendCrashReportList> __Marshaller_com_evbezo_yarkon_agent_events_SettingsGeneralDisableSendCrashReportList = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Com.EVBEZO.Yarkon.Agent.Events.SettingsGeneralDisableSendCrashReportList.Parser));
    /// <summary>
    /// This carries the workspace web-auth success event. No web-auth failure type appears in this
    /// file.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Com.EVBEZO.Yarkon.Agent.Events.WorkspaceWebAuthSuccess> __Marshaller_com_evbezo_yarkon_agent_events_WorkspaceWebAuthSuccess = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Com.EVBEZO.Yarkon.Agent.Events.WorkspaceWebAuthSuccess.Parser));
    /// <summary>
    /// This is the batch decoder read by __Method_SendWorkspaceWebAuthSuccessEventList, path
    /// "/com.evbezo.yarkon.agent.events.YarkonAgentService/SendWorkspaceWebAuthSuccessEventList".
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Com.EVBEZO.Yarkon.Agent.Events.WorkspaceWebAuthSuccessList> __Marshaller_com_evbezo_yarkon_agent_events_WorkspaceWebAuthSuccessList = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Com.EVBEZO.Yarkon.Agent.Events.WorkspaceWebAuthSuccessList.Parser));
    /// <summary>
    /// This serves SdpLogin, the login attempt, whose outcome types SdpLoginSuccess and
    /// SdpLoginFailed have marshallers earlier in the block.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Com.EVBEZO.Yarkon.Agent.Events.SdpLogin> __Marshaller_com_evbezo_yarkon_agent_events_SdpLogin = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Com.EVBEZO.Yarkon.Agent.Events.SdpLogin.Parser));
    /// <summary>
    /// Its only reader is __Method_SendSdpLoginEventList, path
    /// "/com.evbezo.yarkon.agent.events.YarkonAgentService/SendSdpLoginEventList".
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Com.EVBEZO.Yarkon.Agent.Events.SdpLoginList> __Marshaller_com_evbezo_yarkon_agent_events_SdpLoginList = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Com.EVBEZO.Yarkon.Agent.Events.SdpLoginList.Parser));
    /// <summary>
    /// This carries the app-initiated disconnect, the counterpart of
    /// NetworkDisconnectUserInitiated.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Com.EVBEZO.Yarkon.Agent.Events.NetworkDisconnectAppInitiated> __Marshaller_com_evbezo_yarkon_agent_events_NetworkDisconnectAppInitiated = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Com.EVBEZO.Yarkon.Agent.Events.NetworkDisconnectAppInitiated.Parser));
    /// <summary>
    /// This is the batch decoder read by __Method_SendNetworkDisconnectAppInitiatedEventList, path
    /// "/com.evbezo.yarkon.agent.events.YarkonAgentService/SendNetworkDisconnectAppInitiatedEventList".
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Com.EVBEZO.Yarkon.Agent.Events.NetworkDisconnectAppInitiatedList> __Marshaller_com_evbezo_yarkon_agent_events_NetworkDisconnectAppInitiatedList = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Com.EVBEZO.Yarkon.Agent.Events.NetworkDisconnectAppInitiatedList.Parser));
    /// <summary>
    /// This carries VpnConnection. Its Method fields are named SendErrorVpnConnectionEvent and
    /// SendErrorVpnConnectionEventList, so a search for "SendVpnConnection" finds nothing. Search
    /// for this marshaller's field name instead.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Com.EVBEZO.Yarkon.Agent.Events.VpnConnection> __Marshaller_com_evbezo_yarkon_agent_events_VpnConnection = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Com.EVBEZO.Yarkon.Agent.Events.VpnConnection.Parser));
    /// <summary>
    /// This is the batch decoder for VpnConnectionList, read by
    /// __Method_SendErrorVpnConnectionEventList. The "Error" in that method string has no match in
    /// the type name.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Com.EVBEZO.Yarkon.Agent.Events.VpnConnectionList> __Marshaller_com_evbezo_yarkon_agent_events_VpnConnectionList = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Com.EVBEZO.Yarkon.Agent.Events.VpnConnectionList.Parser));
    /// <summary>
    /// This carries AuthorizationErrors. Its calls are named SendErrorAuthorizationEvent and
    /// SendErrorAuthorizationEventList: the wire name moves "Error" in front and drops the plural
    /// "Errors" of the type.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Com.EVBEZO.Yarkon.Agent.Events.AuthorizationErrors> __Marshaller_com_evbezo_yarkon_agent_events_AuthorizationErrors = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Com.EVBEZO.Yarkon.Agent.Events.AuthorizationErrors.Parser));
    /// <summary>
    /// This is the batch decoder for AuthorizationErrorsList, read only by
    /// __Method_SendErrorAuthorizationEventList.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Com.EVBEZO.Yarkon.Agent.Events.AuthorizationErrorsList> __Marshaller_com_evbezo_yarkon_agent_events_AuthorizationErrorsList = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Com.EVBEZO.Yarkon.Agent.Events.AuthorizationErrorsList.Parser));
    /// <summary>
    /// This serves the infected-payload event from malware protection. It is the first of two
    /// traffic malware types, and the last two types in the block to have a List form.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Com.EVBEZO.Yarkon.Agent.Events.TrafficMalwareProtectionInfectedPayload> __Marshaller_com_evbezo_yarkon_agent_events_TrafficMalwareProtectionInfectedPayload = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Com.EVBEZO.Yarkon.Agent.Events.TrafficMalwareProtectionInfectedPayload.Parser));
    /// <summary>
    /// Its only reader is __Method_SendTrafficMalwareProtectionInfectedPayloadEventList, path
    /// "/com.evbezo.yarkon.agent.events.YarkonAgentService/SendTrafficMalwareProtectionInfectedPayloadEventList".
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Com.EVBEZO.Yarkon.Agent.Events.TrafficMalwareProtectionInfectedPayloadList> __Marshaller_com_evbezo_yarkon_agent_events_TrafficMalwareProtectionInfectedPayloadList = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Com.EVBEZO.Yarkon.Agent.Events.TrafficMalwareProtectionInfectedPayloadList.Parser));
    /// <summary>
    /// This carries the scan-skipped event, the second traffic malware type and the last type with
    /// a batch counterpart.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Com.EVBEZO.Yarkon.Agent.Events.TrafficMalwareProtectionScanSkipped> __Marshaller_com_evbezo_yarkon_agent_events_TrafficMalwareProtectionScanSkipped = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Com.EVBEZO.Yarkon.Agent.Events.TrafficMalwareProtectionScanSkipped.Parser));
    /// <summary>
    /// This is the batch decoder read by __Method_SendTrafficMalwareProtectionScanSkippedEventList.
    /// Every marshaller after this one serves a type with no List type and no batch call.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Com.EVBEZO.Yarkon.Agent.Events.TrafficMalwareProtectionScanSkippedList> __Marshaller_com_evbezo_yarkon_agent_events_TrafficMalwareProtectionScanSkippedList = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Com.EVBEZO.Yarkon.Agent.Events.TrafficMalwareProtectionScanSkippedList.Parser));
    /// <summary>
    /// From here the block lists single-form types only. This one carries the update-succeeded
    /// event for SendSwgMalwareProtectionUpdateSucceedEvent, and its failed counterpart follows
    /// directly.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Com.EVBEZO.Yarkon.Agent.Events.SwgMalwareProtectionUpdateSucceed> __Marshaller_com_evbezo_yarkon_agent_events_SwgMalwareProtectionUpdateSucceed = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Com.EVBEZO.Yarkon.Agent.Events.SwgMalwareProtectionUpdateSucceed.Parser));
    /// <summary>
    /// This carries the update-failed event. With no List type, it has no batch call and no
    /// YarkonReplyList reply; each report is one request answered by one YarkonReply.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Com.EVBEZO.Yarkon.Agent.Events.SwgMalwareProtectionUpdateFailed> __Marshaller_com_evbezo_yarkon_agent_events_SwgMalwareProtectionUpdateFailed = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Com.EVBEZO.Yarkon.Agent.Events.SwgMalwareProtectionUpdateFailed.Parser));
    /// <summary>
    /// This serves AwakeRecoveryFailed, the first of three Awake... types that each have only the
    /// single call.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Com.EVBEZO.Yarkon.Agent.Events.AwakeRecoveryFailed> __Marshaller_com_evbezo_yarkon_agent_events_AwakeRecoveryFailed = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Com.EVBEZO.Yarkon.Agent.Events.AwakeRecoveryFailed.Parser));
    /// <summary>
    /// This carries the keep-alive disconnect, the third disconnect type. Unlike the user- and
    /// app-initiated disconnects, it has no List form.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Com.EVBEZO.Yarkon.Agent.Events.NetworkDisconnectKeepAliveFailed> __Marshaller_com_evbezo_yarkon_agent_events_NetworkDisconnectKeepAliveFailed = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Com.EVBEZO.Yarkon.Agent.Events.NetworkDisconnectKeepAliveFailed.Parser));
    /// <summary>
    /// This serves the VPN probe failure for SendNetworkVpnProbeFailedEvent, which is single-form
    /// only.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Com.EVBEZO.Yarkon.Agent.Events.NetworkVpnProbeFailed> __Marshaller_com_evbezo_yarkon_agent_events_NetworkVpnProbeFailed = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Com.EVBEZO.Yarkon.Agent.Events.NetworkVpnProbeFailed.Parser));
    /// <summary>
    /// This carries the reconnect event. Its failure outcome, NetworkVpnReconnectAttemptsFailed,
    /// has its own marshaller directly below.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Com.EVBEZO.Yarkon.Agent.Events.NetworkVpnReconnect> __Marshaller_com_evbezo_yarkon_agent_events_NetworkVpnReconnect = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Com.EVBEZO.Yarkon.Agent.Events.NetworkVpnReconnect.Parser));
    /// <summary>
    /// This carries the reconnect-attempts-failed outcome, a different type from
    /// NetworkConnectFailure, with its own single call.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Com.EVBEZO.Yarkon.Agent.Events.NetworkVpnReconnectAttemptsFailed> __Marshaller_com_evbezo_yarkon_agent_events_NetworkVpnReconnectAttemptsFailed = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Com.EVBEZO.Yarkon.Agent.Events.NetworkVpnReconnectAttemptsFailed.Parser));
    /// <summary>
    /// This serves the SWG start failure for SendSwgStartFailedEvent.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Com.EVBEZO.Yarkon.Agent.Events.SwgStartFailed> __Marshaller_com_evbezo_yarkon_agent_events_SwgStartFailed = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Com.EVBEZO.Yarkon.Agent.Events.SwgStartFailed.Parser));
    /// <summary>
    /// This carries AwakeConnectCompletionTime, the second of the three single-form Awake... types.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Com.EVBEZO.Yarkon.Agent.Events.AwakeConnectCompletionTime> __Marshaller_com_evbezo_yarkon_agent_events_AwakeConnectCompletionTime = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Com.EVBEZO.Yarkon.Agent.Events.AwakeConnectCompletionTime.Parser));
    /// <summary>
    /// This carries AwakeDisconnectOnAwake, the last of the Awake... types.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Com.EVBEZO.Yarkon.Agent.Events.AwakeDisconnectOnAwake> __Marshaller_com_evbezo_yarkon_agent_events_AwakeDisconnectOnAwake = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Com.EVBEZO.Yarkon.Agent.Events.AwakeDisconnectOnAwake.Parser));
    /// <summary>
    /// This serves BiGeneralEvent. Its Method writes "BI" in capitals in the wire name, so the
    /// server must register "SendBIGeneralEvent", not "SendBiGeneralEvent".
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Com.EVBEZO.Yarkon.Agent.Events.BiGeneralEvent> __Marshaller_com_evbezo_yarkon_agent_events_BiGeneralEvent = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Com.EVBEZO.Yarkon.Agent.Events.BiGeneralEvent.Parser));
    /// <summary>
    /// This carries BiGeneralErrorEvent, which follows the same capital-"BI" wire naming as the one
    /// above.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Com.EVBEZO.Yarkon.Agent.Events.BiGeneralErrorEvent> __Marshaller_com_evbezo_yarkon_agent_events_BiGeneralErrorEvent = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Com.EVBEZO.Yarkon.Agent.Events.BiGeneralErrorEvent.Parser));
    /// <summary>
    /// This is the last marshaller in the main block. It carries SecurityEvent from
    /// Com.EVBEZO.Yarkon.Agent.Events, which is a different type from AgentSecurityEvent in the
    /// nested Security.Events namespace, declared after the Methods.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Com.EVBEZO.Yarkon.Agent.Events.SecurityEvent> __Marshaller_com_evbezo_yarkon_agent_events_SecurityEvent = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Com.EVBEZO.Yarkon.Agent.Events.SecurityEvent.Parser));

    /// <summary>
    /// Each Method field reads the marshaller fields declared above it. Static initializers in this
    /// file run in textual order, so every marshaller must stay above the first Method that uses
    /// it. A marshaller moved below would still be null when the Method is built. This call is
    /// Unary: exactly one request message goes out and exactly one YarkonReply comes back. Its path
    /// is
    /// "/com.evbezo.yarkon.agent.events.YarkonAgentService/SendSupportSupportRunTroubleshootingCompletedEvent".
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Method<global::Com.EVBEZO.Yarkon.Agent.Events.SupportSupportRunTroubleshootingCompleted, global::Com.EVBEZO.Yarkon.Common.YarkonReply> __Method_SendSupportSupportRunTroubleshootingCompletedEvent = new grpc::Method<global::Com.EVBEZO.Yarkon.Agent.Events.SupportSupportRunTroubleshootingCompleted, global::Com.EVBEZO.Yarkon.Common.YarkonReply>(
        grpc::MethodType.Unary,
        __ServiceName,
        "SendSupportSupportRunTroubleshootingCompletedEvent",
        __Marshaller_com_evbezo_yarkon_agent_events_SupportSupportRunTroubleshootingCompleted,
        __Marshaller_com_evbezo_yarkon_common_YarkonReply);

    /// <summary>
    /// The constructor arguments are, in order: call type, service name, method name, request
    /// marshaller and reply marshaller. Swapping the two marshallers would not compile because
    /// their generic types differ. The path of this batch call is
    /// "/com.evbezo.yarkon.agent.events.YarkonAgentService/SendSupportSupportRunTroubleshootingCompletedEventList",
    /// and it answers with YarkonReplyList.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Method<global::Com.EVBEZO.Yarkon.Agent.Events.SupportSupportRunTroubleshootingCompletedList, global::Com.EVBEZO.Yarkon.Common.YarkonReplyList> __Method_SendSupportSupportRunTroubleshootingCompletedEventList = new grpc::Method<global::Com.EVBEZO.Yarkon.Agent.Events.SupportSupportRunTroubleshootingCompletedList, global::Com.EVBEZO.Yarkon.Common.YarkonReplyList>(
        grpc::MethodType.Unary,
        __ServiceName,
        "SendSupportSupportRunTroubleshootingCompletedEventList",
        __Marshaller_com_evbezo_yarkon_agent_events_SupportSupportRunTroubleshootingCompletedList,
        __Marshaller_com_evbezo_yarkon_common_YarkonReplyList);

    /// <summary>
    /// The path is
    /// "/com.evbezo.yarkon.agent.events.YarkonAgentService/SendNetworkConnectAppInitiatedEvent".
    /// The field name can change freely, but the string cannot.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Method<global::Com.EVBEZO.Yarkon.Agent.Events.NetworkConnectAppInitiated, global::Com.EVBEZO.Yarkon.Common.YarkonReply> __Method_SendNetworkConnectAppInitiatedEvent = new grpc::Method<global::Com.EVBEZO.Yarkon.Agent.Events.NetworkConnectAppInitiated, global::Com.EVBEZO.Yarkon.Common.YarkonReply>(
        grpc::MethodType.Unary,
        __ServiceName,
        "SendNetworkConnectAppInitiatedEvent",
        __Marshaller_com_evbezo_yarkon_agent_events_NetworkConnectAppInitiated,
        __Marshaller_com_evbezo_yarkon_common_YarkonReply);

    /// <summary>
    /// This is the batch counterpart of the app-initiated connect call. Its path is
    /// "/com.evbezo.yarkon.agent.events.YarkonAgentService/SendNetworkConnectAppInitiatedEventList",
    /// and it is Unary like the single form: one List request out, one YarkonReplyList back.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Method<global::Com.EVBEZO.Yarkon.Agent.Events.NetworkConnectAppInitiatedList, global::Com.EVBEZO.Yarkon.Common.YarkonReplyList> __Method_SendNetworkConnectAppInitiatedEventList = new grpc::Method<global::Com.EVBEZO.Yarkon.Agent.Events.NetworkConnectAppInitiatedList, global::Com.EVBEZO.Yarkon.Common.YarkonReplyList>(
        grpc::MethodType.Unary,
        __ServiceName,
        "SendNetworkConnectAppInitiatedEventList",
        __Marshaller_com_evbezo_yarkon_agent_events_NetworkConnectAppInitiatedList,
        __Marshaller_com_evbezo_yarkon_common_YarkonReplyList);

    /// <summary>
    /// The path is
    /// "/com.evbezo.yarkon.agent.events.YarkonAgentService/SendSettingsNetworkEnableAlwaysOnEvent".
    /// The disable side is its own call, SendSettingsNetworkDisableAlwaysOnEvent, with its own
    /// message type.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Method<global::Com.EVBEZO.Yarkon.Agent.Events.SettingsNetworkEnableAlwaysOn, global::Com.EVBEZO.Yarkon.Common.YarkonReply> __Method_SendSettingsNetworkEnableAlwaysOnEvent = new grpc::Method<global::Com.EVBEZO.Yarkon.Agent.Events.SettingsNetworkEnableAlwaysOn, global::Com.EVBEZO.Yarkon.Common.YarkonReply>(
        grpc::MethodType.Unary,
        __ServiceName,
        "SendSettingsNetworkEnableAlwaysOnEvent",
        __Marshaller_com_evbezo_yarkon_agent_events_SettingsNetworkEnableAlwaysOn,
        __Marshaller_com_evbezo_yarkon_common_YarkonReply);

    /// <summary>
    /// This is the batch form of the always-on enable call, path
    /// "/com.evbezo.yarkon.agent.events.YarkonAgentService/SendSettingsNetworkEnableAlwaysOnEventList".
    /// Its generic arguments, SettingsNetworkEnableAlwaysOnList and YarkonReplyList, must match the
    /// two marshallers passed in, or construction fails to compile.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Method<global::Com.EVBEZO.Yarkon.Agent.Events.SettingsNetworkEnableAlwaysOnList, global::Com.EVBEZO.Yarkon.Common.YarkonReplyList> __Method_SendSettingsNetworkEnableAlwaysOnEventList = new grpc::Method<global::Com.EVBEZO.Yarkon.Agent.Events.SettingsNetworkEnableAlwaysOnList, global::Com.EVBEZO.Yarkon.Common.YarkonReplyList>(
        grpc::MethodType.Unary,
        __ServiceName,
        "SendSettingsNetworkEnableAlwaysOnEventList",
        __Marshaller_com_evbezo_yarkon_agent_events_SettingsNetworkEnableAlwaysOnList,
        __Marshaller_com_evbezo_yarkon_common_YarkonReplyList);

    /// <summary>
    /// The path is
    /// "/com.evbezo.yarkon.agent.events.YarkonAgentService/SendSettingsNetworkDisableTrustedNetworksEvent".
    /// Its enable partner is the next pair of calls.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Method<global::Com.EVBEZO.Yarkon.Agent.Events.SettingsNetworkDisableTrustedNetworks, global::Com.EVBEZO.Yarkon.Common.YarkonReply> __Method_SendSettingsNetworkDisableTrustedNetworksEvent = new grpc::Method<global::Com.EVBEZO.Yarkon.Agent.Events.SettingsNetworkDisableTrustedNetworks, global::Com.EVBEZO.Yarkon.Common.YarkonReply>(
        grpc::MethodType.Unary,
        __ServiceName,
        "SendSettingsNetworkDisableTrustedNetworksEvent",
        __Marshaller_com_evbezo_yarkon_agent_events_SettingsNetworkDisableTrustedNetworks,
        __Marshaller_com_evbezo_yarkon_common_YarkonReply);

    /// <summary>
    /// This is the batch form of the trusted-networks disable call, path
    /// "/com.evbezo.yarkon.agent.events.YarkonAgentService/SendSettingsNetworkDisableTrustedNetworksEventList".
    /// The reply is one YarkonReplyList for the whole request.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Method<global::Com.EVBEZO.Yarkon.Agent.Events.SettingsNetworkDisableTrustedNetworksList, global::Com.EVBEZO.Yarkon.Common.YarkonReplyList> __Method_SendSettingsNetworkDisableTrustedNetworksEventList = new grpc::Method<global::Com.EVBEZO.Yarkon.Agent.Events.SettingsNetworkDisableTrustedNetworksList, global::Com.EVBEZO.Yarkon.Common.YarkonReplyList>(
        grpc::MethodType.Unary,
        __ServiceName,
        "SendSettingsNetworkDisableTrustedNetworksEventList",
        __Marshaller_com_evbezo_yarkon_agent_events_SettingsNetworkDisableTrustedNetworksList,
        __Marshaller_com_evbezo_yarkon_common_YarkonReplyList);

    /// <summary>
    /// The path is
    /// "/com.evbezo.yarkon.agent.events.YarkonAgentService/SendSettingsNetworkEnableTrustedNetworksEvent".
    /// This is separate from the calls for adding or removing one trusted network.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Method<global::Com.EVBEZO.Yarkon.Agent.Events.SettingsNetworkEnableTrustedNetworks, global::Com.EVBEZO.Yarkon.Common.YarkonReply> __Method_SendSettingsNetworkEnableTrustedNetworksEvent = new grpc::Method<global::Com.EVBEZO.Yarkon.Agent.Events.SettingsNetworkEnableTrustedNetworks, global::Com.EVBEZO.Yarkon.Common.YarkonReply>(
        grpc::MethodType.Unary,
        __ServiceName,
        "SendSettingsNetworkEnableTrustedNetworksEvent",
        __Marshaller_com_evbezo_yarkon_agent_events_SettingsNetworkEnableTrustedNetworks,
        __Marshaller_com_evbezo_yarkon_common_YarkonReply);

    /// <summary>
    /// This is the batch form of the trusted-networks enable call, path
    /// "/com.evbezo.yarkon.agent.events.YarkonAgentService/SendSettingsNetworkEnableTrustedNetworksEventList".
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Method<global::Com.EVBEZO.Yarkon.Agent.Events.SettingsNetworkEnableTrustedNetworksList, global::Com.EVBEZO.Yarkon.Common.YarkonReplyList> __Method_SendSettingsNetworkEnableTrustedNetworksEventList = new grpc::Method<global::Com.EVBEZO.Yarkon.Agent.Events.SettingsNetworkEnableTrustedNetworksList, global::Com.EVBEZO.Yarkon.Common.YarkonReplyList>(
        grpc::MethodType.Unary,
        __ServiceName,
        "SendSettingsNetworkEnableTrustedNetworksEventList",
        __Marshaller_com_evbezo_yarkon_agent_events_SettingsNetworkEnableTrustedNetworksList,
        __Marshaller_com_evbezo_yarkon_common_YarkonReplyList);

    /// <summary>
    /// The path is
    /// "/com.evbezo.yarkon.agent.events.YarkonAgentService/SendSettingsGeneralDisableNotificationsEvent".
    /// Its enable partner is SendSettingsGeneralEnableNotificationsEvent.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Method<global::Com.EVBEZO.Yarkon.Agent.Events.SettingsGeneralDisableNotifications, global::Com.EVBEZO.Yarkon.Common.YarkonReply> __Method_SendSettingsGeneralDisableNotificationsEvent = new grpc::Method<global::Com.EVBEZO.Yarkon.Agent.Events.SettingsGeneralDisableNotifications, global::Com.EVBEZO.Yarkon.Common.YarkonReply>(
        grpc::MethodType.Unary,
        __ServiceName,
        "SendSettingsGeneralDisableNotificationsEvent",
        __Marshaller_com_evbezo_yarkon_agent_events_SettingsGeneralDisableNotifications,
        __Marshaller_com_evbezo_yarkon_common_YarkonReply);

    /// <summary>
    /// This is the batch form of the notifications-off call, path
    /// "/com.evbezo.yarkon.agent.events.YarkonAgentService/SendSettingsGeneralDisableNotificationsEventList".
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Method<global::Com.EVBEZO.Yarkon.Agent.Events.SettingsGeneralDisableNotificationsList, global::Com.EVBEZO.Yarkon.Common.YarkonReplyList> __Method_SendSettingsGeneralDisableNotificationsEventList = new grpc::Method<global::Com.EVBEZO.Yarkon.Agent.Events.SettingsGeneralDisableNotificationsList, global::Com.EVBEZO.Yarkon.Common.YarkonReplyList>(
        grpc::MethodType.Unary,
        __ServiceName,
        "SendSettingsGeneralDisableNotificationsEventList",
        __Marshaller_com_evbezo_yarkon_agent_events_SettingsGeneralDisableNotificationsList,
        __Marshaller_com_evbezo_yarkon_common_YarkonReplyList);

    /// <summary>
    /// The path is "/com.evbezo.yarkon.agent.events.YarkonAgentService/SendSupportChatStartEvent".
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Method<global::Com.EVBEZO.Yarkon.Agent.Events.SupportChatStart, global::Com.EVBEZO.Yarkon.Common.YarkonReply> __Method_SendSupportChatStartEvent = new grpc::Method<global::Com.EVBEZO.Yarkon.Agent.Events.SupportChatStart, global::Com.EVBEZO.Yarkon.Common.YarkonReply>(
        grpc::MethodType.Unary,
        __ServiceName,
        "SendSupportChatStartEvent",
        __Marshaller_com_evbezo_yarkon_agent_events_SupportChatStart,
        __Marshaller_com_evbezo_yarkon_common_YarkonReply);

    /// <summary>
    /// This is the batch form of the support-chat start call. Its path is
    /// "/com.evbezo.yarkon.agent.events.YarkonAgentService/SendSupportChatStartEventList", built
    /// from the same __ServiceName as the single form. A change to that one string moves both paths
    /// together.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Method<global::Com.EVBEZO.Yarkon.Agent.Events.SupportChatStartList, global::Com.EVBEZO.Yarkon.Common.YarkonReplyList> __Method_SendSupportChatStartEventList = new grpc::Method<global::Com.EVBEZO.Yarkon.Agent.Events.SupportChatStartList, global::Com.EVBEZO.Yarkon.Common.YarkonReplyList>(
        grpc::MethodType.Unary,
        __ServiceName,
        "SendSupportChatStartEventList",
        __Marshaller_com_evbezo_yarkon_agent_events_SupportChatStartList,
        __Marshaller_com_evbezo_yarkon_common_YarkonReplyList);

    /// <summary>
    /// The path is "/com.evbezo.yarkon.agent.events.YarkonAgentService/SendNetworkPingEvent". The
    /// reply is the shared YarkonReply like every other single-event call.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Method<global::Com.EVBEZO.Yarkon.Agent.Events.NetworkPing, global::Com.EVBEZO.Yarkon.Common.YarkonReply> __Method_SendNetworkPingEvent = new grpc::Method<global::Com.EVBEZO.Yarkon.Agent.Events.NetworkPing, global::Com.EVBEZO.Yarkon.Common.YarkonReply>(
        grpc::MethodType.Unary,
        __ServiceName,
        "SendNetworkPingEvent",
        __Marshaller_com_evbezo_yarkon_agent_events_NetworkPing,
        __Marshaller_com_evbezo_yarkon_common_YarkonReply);

    /// <summary>
    /// This is the batch form of the ping call, path
    /// "/com.evbezo.yarkon.agent.events.YarkonAgentService/SendNetworkPingEventList". Where the
    /// single form returns YarkonReply, this one returns YarkonReplyList.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Method<global::Com.EVBEZO.Yarkon.Agent.Events.NetworkPingList, global::Com.EVBEZO.Yarkon.Common.YarkonReplyList> __Method_SendNetworkPingEventList = new grpc::Method<global::Com.EVBEZO.Yarkon.Agent.Events.NetworkPingList, global::Com.EVBEZO.Yarkon.Common.YarkonReplyList>(
        grpc::MethodType.Unary,
        __ServiceName,
        "SendNetworkPingEventList",
        __Marshaller_com_evbezo_yarkon_agent_events_NetworkPingList,
        __Marshaller_com_evbezo_yarkon_common_YarkonReplyList);

    /// <summary>
    /// The path is
    /// "/com.evbezo.yarkon.agent.events.YarkonAgentService/SendSettingsGeneralCheckForUpdatesEvent".
    /// This is separate from the automatic-updates enable and disable calls.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Method<global::Com.EVBEZO.Yarkon.Agent.Events.SettingsGeneralCheckForUpdates, global::Com.EVBEZO.Yarkon.Common.YarkonReply> __Method_SendSettingsGeneralCheckForUpdatesEvent = new grpc::Method<global::Com.EVBEZO.Yarkon.Agent.Events.SettingsGeneralCheckForUpdates, global::Com.EVBEZO.Yarkon.Common.YarkonReply>(
        grpc::MethodType.Unary,
        __ServiceName,
        "SendSettingsGeneralCheckForUpdatesEvent",
        __Marshaller_com_evbezo_yarkon_agent_events_SettingsGeneralCheckForUpdates,
        __Marshaller_com_evbezo_yarkon_common_YarkonReply);

    /// <summary>
    /// This is the batch form of the update-check call, path
    /// "/com.evbezo.yarkon.agent.events.YarkonAgentService/SendSettingsGeneralCheckForUpdatesEventList".
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Method<global::Com.EVBEZO.Yarkon.Agent.Events.SettingsGeneralCheckForUpdatesList, global::Com.EVBEZO.Yarkon.Common.YarkonReplyList> __Method_SendSettingsGeneralCheckForUpdatesEventList = new grpc::Method<global::Com.EVBEZO.Yarkon.Agent.Events.SettingsGeneralCheckForUpdatesList, global::Com.EVBEZO.Yarkon.Common.YarkonReplyList>(
        grpc::MethodType.Unary,
        __ServiceName,
        "SendSettingsGeneralCheckForUpdatesEventList",
        __Marshaller_com_evbezo_yarkon_agent_events_SettingsGeneralCheckForUpdatesList,
        __Marshaller_com_evbezo_yarkon_common_YarkonReplyList);

    /// <summary>
    /// The path is
    /// "/com.evbezo.yarkon.agent.events.YarkonAgentService/SendSettingsGeneralDisableSendAnalyticsReportEvent".
    /// Its enable partner is SendSettingsGeneralEnableSendAnalyticsReportEvent.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Method<global::Com.EVBEZO.Yarkon.Agent.Events.SettingsGeneralDisableSendAnalyticsReport, global::Com.EVBEZO.Yarkon.Common.YarkonReply> __Method_SendSettingsGeneralDisableSendAnalyticsReportEvent = new grpc::Method<global::Com.EVBEZO.Yarkon.Agent.Events.SettingsGeneralDisableSendAnalyticsReport, global::Com.EVBEZO.Yarkon.Common.YarkonReply>(
        grpc::MethodType.Unary,
        __ServiceName,
        "SendSettingsGeneralDisableSendAnalyticsReportEvent",
        __Marshaller_com_evbezo_yarkon_agent_events_SettingsGeneralDisableSendAnalyticsReport,
        __Marshaller_com_evbezo_yarkon_common_YarkonReply);

    /// <summary>
    /// This is the batch form of the analytics-off call, path
    /// "/com.evbezo.yarkon.agent.events.YarkonAgentService/SendSettingsGeneralDisableSendAnalyticsReportEventList".
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Method<global::Com.EVBEZO.Yarkon.Agent.Events.SettingsGeneralDisableSendAnalyticsReportList, global::Com.EVBEZO.Yarkon.Common.YarkonReplyList> __Method_SendSettingsGeneralDisableSendAnalyticsReportEventList = new grpc::Method<global::Com.EVBEZO.Yarkon.Agent.Events.SettingsGeneralDisableSendAnalyticsReportList, global::Com.EVBEZO.Yarkon.Common.YarkonReplyList>(
        grpc::MethodType.Unary,
        __ServiceName,
        "SendSettingsGeneralDisableSendAnalyticsReportEventList",
        __Marshaller_com_evbezo_yarkon_agent_events_SettingsGeneralDisableSendAnalyticsReportList,
        __Marshaller_com_evbezo_yarkon_common_YarkonReplyList);

    /// <summary>
    /// The path is
    /// "/com.evbezo.yarkon.agent.events.YarkonAgentService/SendSettingsNetworkDisableWifiSecurityEvent".
    /// Its enable partner is SendSettingsNetworkEnableWifiSecurityEvent.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Method<global::Com.EVBEZO.Yarkon.Agent.Events.SettingsNetworkDisableWifiSecurity, global::Com.EVBEZO.Yarkon.Common.YarkonReply> __Method_SendSettingsNetworkDisableWifiSecurityEvent = new grpc::Method<global::Com.EVBEZO.Yarkon.Agent.Events.SettingsNetworkDisableWifiSecurity, global::Com.EVBEZO.Yarkon.Common.YarkonReply>(
        grpc::MethodType.Unary,
        __ServiceName,
        "SendSettingsNetworkDisableWifiSecurityEvent",
        __Marshaller_com_evbezo_yarkon_agent_events_SettingsNetworkDisableWifiSecurity,
        __Marshaller_com_evbezo_yarkon_common_YarkonReply);

    /// <summary>
    /// This is the batch form of the Wi-Fi-security-off call, path
    /// "/com.evbezo.yarkon.agent.events.YarkonAgentService/SendSettingsNetworkDisableWifiSecurityEventList".
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Method<global::Com.EVBEZO.Yarkon.Agent.Events.SettingsNetworkDisableWifiSecurityList, global::Com.EVBEZO.Yarkon.Common.YarkonReplyList> __Method_SendSettingsNetworkDisableWifiSecurityEventList = new grpc::Method<global::Com.EVBEZO.Yarkon.Agent.Events.SettingsNetworkDisableWifiSecurityList, global::Com.EVBEZO.Yarkon.Common.YarkonReplyList>(
        grpc::MethodType.Unary,
        __ServiceName,
        "SendSettingsNetworkDisableWifiSecurityEventList",
        __Marshaller_com_evbezo_yarkon_agent_events_SettingsNetworkDisableWifiSecurityList,
        __Marshaller_com_evbezo_yarkon_common_YarkonReplyList);

    /// <summary>
    /// The path is
    /// "/com.evbezo.yarkon.agent.events.YarkonAgentService/SendDeviceRegisterSuccessEvent".
    /// SendDeviceRegisterEvent and SendDeviceRegisterFailedEvent are separate calls with their own
    /// types.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Method<global::Com.EVBEZO.Yarkon.Agent.Events.DeviceRegisterSuccess, global::Com.EVBEZO.Yarkon.Common.YarkonReply> __Method_SendDeviceRegisterSuccessEvent = new grpc::Method<global::Com.EVBEZO.Yarkon.Agent.Events.DeviceRegisterSuccess, global::Com.EVBEZO.Yarkon.Common.YarkonReply>(
        grpc::MethodType.Unary,
        __ServiceName,
        "SendDeviceRegisterSuccessEvent",
        __Marshaller_com_evbezo_yarkon_agent_events_DeviceRegisterSuccess,
        __Marshaller_com_evbezo_yarkon_common_YarkonReply);

    /// <summary>
    /// This is the batch form of the registration-success call, path
    /// "/com.evbezo.yarkon.agent.events.YarkonAgentService/SendDeviceRegisterSuccessEventList".
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Method<global::Com.EVBEZO.Yarkon.Agent.Events.DeviceRegisterSuccessList, global::Com.EVBEZO.Yarkon.Common.YarkonReplyList> __Method_SendDeviceRegisterSuccessEventList = new grpc::Method<global::Com.EVBEZO.Yarkon.Agent.Events.DeviceRegisterSuccessList, global::Com.EVBEZO.Yarkon.Common.YarkonReplyList>(
        grpc::MethodType.Unary,
        __ServiceName,
        "SendDeviceRegisterSuccessEventList",
        __Marshaller_com_evbezo_yarkon_agent_events_DeviceRegisterSuccessList,
        __Marshaller_com_evbezo_yarkon_common_YarkonReplyList);

    /// <summary>
    /// The path is
    /// "/com.evbezo.yarkon.agent.events.YarkonAgentService/SendSettingsGeneralDisableAutoLaunchEvent".
    /// Its enable partner is SendSettingsGeneralEnableAutoLaunchEvent.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Method<global::Com.EVBEZO.Yarkon.Agent.Events.SettingsGeneralDisableAutoLaunch, global::Com.EVBEZO.Yarkon.Common.YarkonReply> __Method_SendSettingsGeneralDisableAutoLaunchEvent = new grpc::Method<global::Com.EVBEZO.Yarkon.Agent.Events.SettingsGeneralDisableAutoLaunch, global::Com.EVBEZO.Yarkon.Common.YarkonReply>(
        grpc::MethodType.Unary,
        __ServiceName,
        "SendSettingsGeneralDisableAutoLaunchEvent",
        __Marshaller_com_evbezo_yarkon_agent_events_SettingsGeneralDisableAutoLaunch,
        __Marshaller_com_evbezo_yarkon_common_YarkonReply);

    /// <summary>
    /// This is the batch form of the auto-launch-off call, path
    /// "/com.evbezo.yarkon.agent.events.YarkonAgentService/SendSettingsGeneralDisableAutoLaunchEventList".
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Method<global::Com.EVBEZO.Yarkon.Agent.Events.SettingsGeneralDisableAutoLaunchList, global::Com.EVBEZO.Yarkon.Common.YarkonReplyList> __Method_SendSettingsGeneralDisableAutoLaunchEventList = new grpc::Method<global::Com.EVBEZO.Yarkon.Agent.Events.SettingsGeneralDisableAutoLaunchList, global::Com.EVBEZO.Yarkon.Common.YarkonReplyList>(
        grpc::MethodType.Unary,
        __ServiceName,
        "SendSettingsGeneralDisableAutoLaunchEventList",
        __Marshaller_com_evbezo_yarkon_agent_events_SettingsGeneralDisableAutoLaunchList,
        __Marshaller_com_evbezo_yarkon_common_YarkonReplyList);

    /// <summary>
    /// The path is
    /// "/com.evbezo.yarkon.agent.events.YarkonAgentService/SendDeviceRegisterFailedEvent". This is
    /// distinct from SendDeviceDpcFailedEvent.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Method<global::Com.EVBEZO.Yarkon.Agent.Events.DeviceRegisterFailed, global::Com.EVBEZO.Yarkon.Common.YarkonReply> __Method_SendDeviceRegisterFailedEvent = new grpc::Method<global::Com.EVBEZO.Yarkon.Agent.Events.DeviceRegisterFailed, global::Com.EVBEZO.Yarkon.Common.YarkonReply>(
        grpc::MethodType.Unary,
        __ServiceName,
        "SendDeviceRegisterFailedEvent",
        __Marshaller_com_evbezo_yarkon_agent_events_DeviceRegisterFailed,
        __Marshaller_com_evbezo_yarkon_common_YarkonReply);

    /// <summary>
    /// This is the batch form of the registration-failed call, path
    /// "/com.evbezo.yarkon.agent.events.YarkonAgentService/SendDeviceRegisterFailedEventList". It
    /// remains separate from the DPC-failed batch call.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Method<global::Com.EVBEZO.Yarkon.Agent.Events.DeviceRegisterFailedList, global::Com.EVBEZO.Yarkon.Common.YarkonReplyList> __Method_SendDeviceRegisterFailedEventList = new grpc::Method<global::Com.EVBEZO.Yarkon.Agent.Events.DeviceRegisterFailedList, global::Com.EVBEZO.Yarkon.Common.YarkonReplyList>(
        grpc::MethodType.Unary,
        __ServiceName,
        "SendDeviceRegisterFailedEventList",
        __Marshaller_com_evbezo_yarkon_agent_events_DeviceRegisterFailedList,
        __Marshaller_com_evbezo_yarkon_common_YarkonReplyList);

    /// <summary>
    /// The path is
    /// "/com.evbezo.yarkon.agent.events.YarkonAgentService/SendTrafficSwgUrlBlockEvent". The warn
    /// case is its own call, SendTrafficSwgUrlWarnEvent.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Method<global::Com.EVBEZO.Yarkon.Agent.Events.TrafficSwgUrlBlock, global::Com.EVBEZO.Yarkon.Common.YarkonReply> __Method_SendTrafficSwgUrlBlockEvent = new grpc::Method<global::Com.EVBEZO.Yarkon.Agent.Events.TrafficSwgUrlBlock, global::Com.EVBEZO.Yarkon.Common.YarkonReply>(
        grpc::MethodType.Unary,
        __ServiceName,
        "SendTrafficSwgUrlBlockEvent",
        __Marshaller_com_evbezo_yarkon_agent_events_TrafficSwgUrlBlock,
        __Marshaller_com_evbezo_yarkon_common_YarkonReply);

    /// <summary>
    /// This is the batch form of the URL-block call, path
    /// "/com.evbezo.yarkon.agent.events.YarkonAgentService/SendTrafficSwgUrlBlockEventList".
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Method<global::Com.EVBEZO.Yarkon.Agent.Events.TrafficSwgUrlBlockList, global::Com.EVBEZO.Yarkon.Common.YarkonReplyList> __Method_SendTrafficSwgUrlBlockEventList = new grpc::Method<global::Com.EVBEZO.Yarkon.Agent.Events.TrafficSwgUrlBlockList, global::Com.EVBEZO.Yarkon.Common.YarkonReplyList>(
        grpc::MethodType.Unary,
        __ServiceName,
        "SendTrafficSwgUrlBlockEventList",
        __Marshaller_com_evbezo_yarkon_agent_events_TrafficSwgUrlBlockList,
        __Marshaller_com_evbezo_yarkon_common_YarkonReplyList);

    /// <summary>
    /// The path is
    /// "/com.evbezo.yarkon.agent.events.YarkonAgentService/SendSettingsGeneralDisableStartMinimizedEvent".
    /// Its enable partner is SendSettingsGeneralEnableStartMinimizedEvent.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Method<global::Com.EVBEZO.Yarkon.Agent.Events.SettingsGeneralDisableStartMinimized, global::Com.EVBEZO.Yarkon.Common.YarkonReply> __Method_SendSettingsGeneralDisableStartMinimizedEvent = new grpc::Method<global::Com.EVBEZO.Yarkon.Agent.Events.SettingsGeneralDisableStartMinimized, global::Com.EVBEZO.Yarkon.Common.YarkonReply>(
        grpc::MethodType.Unary,
        __ServiceName,
        "SendSettingsGeneralDisableStartMinimizedEvent",
        __Marshaller_com_evbezo_yarkon_agent_events_SettingsGeneralDisableStartMinimized,
        __Marshaller_com_evbezo_yarkon_common_YarkonReply);

    /// <summary>
    /// This is the batch form of the start-minimized-off call, path
    /// "/com.evbezo.yarkon.agent.events.YarkonAgentService/SendSettingsGeneralDisableStartMinimizedEventList".
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Method<global::Com.EVBEZO.Yarkon.Agent.Events.SettingsGeneralDisableStartMinimizedList, global::Com.EVBEZO.Yarkon.Common.YarkonReplyList> __Method_SendSettingsGeneralDisableStartMinimizedEventList = new grpc::Method<global::Com.EVBEZO.Yarkon.Agent.Events.SettingsGeneralDisableStartMinimizedList, global::Com.EVBEZO.Yarkon.Common.YarkonReplyList>(
        grpc::MethodType.Unary,
        __ServiceName,
        "SendSettingsGeneralDisableStartMinimizedEventList",
        __Marshaller_com_evbezo_yarkon_agent_events_SettingsGeneralDisableStartMinimizedList,
        __Marshaller_com_evbezo_yarkon_common_YarkonReplyList);

    /// <summary>
    /// The path is
    /// "/com.evbezo.yarkon.agent.events.YarkonAgentService/SendSettingsGeneralDisableAutomaticUpdatesEvent".
    /// Its enable partner is SendSettingsGeneralEnableAutomaticUpdatesEvent.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Method<global::Com.EVBEZO.Yarkon.Agent.Events.SettingsGeneralDisableAutomaticUpdates, global::Com.EVBEZO.Yarkon.Common.YarkonReply> __Method_SendSettingsGeneralDisableAutomaticUpdatesEvent = new grpc::Method<global::Com.EVBEZO.Yarkon.Agent.Events.SettingsGeneralDisableAutomaticUpdates, global::Com.EVBEZO.Yarkon.Common.YarkonReply>(
        grpc::MethodType.Unary,
        __ServiceName,
        "SendSettingsGeneralDisableAutomaticUpdatesEvent",
        __Marshaller_com_evbezo_yarkon_agent_events_SettingsGeneralDisableAutomaticUpdates,
        __Marshaller_com_evbezo_yarkon_common_YarkonReply);

    /// <summary>
    /// This is the batch form of the automatic-updates-off call, path
    /// "/com.evbezo.yarkon.agent.events.YarkonAgentService/SendSettingsGeneralDisableAutomaticUpdatesEventList".
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Method<global::Com.EVBEZO.Yarkon.Agent.Events.SettingsGeneralDisableAutomaticUpdatesList, global::Com.EVBEZO.Yarkon.Common.YarkonReplyList> __Method_SendSettingsGeneralDisableAutomaticUpdatesEventList = new grpc::Method<global::Com.EVBEZO.Yarkon.Agent.Events.SettingsGeneralDisableAutomaticUpdatesList, global::Com.EVBEZO.Yarkon.Common.YarkonReplyList>(
        grpc::MethodType.Unary,
        __ServiceName,
        "SendSettingsGeneralDisableAutomaticUpdatesEventList",
        __Marshaller_com_evbezo_yarkon_agent_events_SettingsGeneralDisableAutomaticUpdatesList,
        __Marshaller_com_evbezo_yarkon_common_YarkonReplyList);

    /// <summary>
    /// The wire name repeats "Support" exactly as the type name does. The path is
    /// "/com.evbezo.yarkon.agent.events.YarkonAgentService/SendSupportSupportRunTroubleshootingFailedEvent".
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Method<global::Com.EVBEZO.Yarkon.Agent.Events.SupportSupportRunTroubleshootingFailed, global::Com.EVBEZO.Yarkon.Common.YarkonReply> __Method_SendSupportSupportRunTroubleshootingFailedEvent = new grpc::Method<global::Com.EVBEZO.Yarkon.Agent.Events.SupportSupportRunTroubleshootingFailed, global::Com.EVBEZO.Yarkon.Common.YarkonReply>(
        grpc::MethodType.Unary,
        __ServiceName,
        "SendSupportSupportRunTroubleshootingFailedEvent",
        __Marshaller_com_evbezo_yarkon_agent_events_SupportSupportRunTroubleshootingFailed,
        __Marshaller_com_evbezo_yarkon_common_YarkonReply);

    /// <summary>
    /// This is the batch form of the troubleshooting-failed call, path
    /// "/com.evbezo.yarkon.agent.events.YarkonAgentService/SendSupportSupportRunTroubleshootingFailedEventList",
    /// keeping the doubled "Support".
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Method<global::Com.EVBEZO.Yarkon.Agent.Events.SupportSupportRunTroubleshootingFailedList, global::Com.EVBEZO.Yarkon.Common.YarkonReplyList> __Method_SendSupportSupportRunTroubleshootingFailedEventList = new grpc::Method<global::Com.EVBEZO.Yarkon.Agent.Events.SupportSupportRunTroubleshootingFailedList, global::Com.EVBEZO.Yarkon.Common.YarkonReplyList>(
        grpc::MethodType.Unary,
        __ServiceName,
        "SendSupportSupportRunTroubleshootingFailedEventList",
        __Marshaller_com_evbezo_yarkon_agent_events_SupportSupportRunTroubleshootingFailedList,
        __Marshaller_com_evbezo_yarkon_common_YarkonReplyList);

    /// <summary>
    /// The path is "/com.evbezo.yarkon.agent.events.YarkonAgentService/SendDeviceDpcFailedEvent".
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Method<global::Com.EVBEZO.Yarkon.Agent.Events.DeviceDpcFailed, global::Com.EVBEZO.Yarkon.Common.YarkonReply> __Method_SendDeviceDpcFailedEvent = new grpc::Method<global::Com.EVBEZO.Yarkon.Agent.Events.DeviceDpcFailed, global::Com.EVBEZO.Yarkon.Common.YarkonReply>(
        grpc::MethodType.Unary,
        __ServiceName,
        "SendDeviceDpcFailedEvent",
        __Marshaller_com_evbezo_yarkon_agent_events_DeviceDpcFailed,
        __Marshaller_com_evbezo_yarkon_common_YarkonReply);

    /// <summary>
    /// This is the batch form of the DPC-failed call, path
    /// "/com.evbezo.yarkon.agent.events.YarkonAgentService/SendDeviceDpcFailedEventList".
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Method<global::Com.EVBEZO.Yarkon.Agent.Events.DeviceDpcFailedList, global::Com.EVBEZO.Yarkon.Common.YarkonReplyList> __Method_SendDeviceDpcFailedEventList = new grpc::Method<global::Com.EVBEZO.Yarkon.Agent.Events.DeviceDpcFailedList, global::Com.EVBEZO.Yarkon.Common.YarkonReplyList>(
        grpc::MethodType.Unary,
        __ServiceName,
        "SendDeviceDpcFailedEventList",
        __Marshaller_com_evbezo_yarkon_agent_events_DeviceDpcFailedList,
        __Marshaller_com_evbezo_yarkon_common_YarkonReplyList);

    /// <summary>
    /// The path is
    /// "/com.evbezo.yarkon.agent.events.YarkonAgentService/SendSettingsNetworkTrustedNetworkRemovedEvent".
    /// The add case is SendSettingsNetworkTrustedNetworkAddedEvent.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Method<global::Com.EVBEZO.Yarkon.Agent.Events.SettingsNetworkTrustedNetworkRemoved, global::Com.EVBEZO.Yarkon.Common.YarkonReply> __Method_SendSettingsNetworkTrustedNetworkRemovedEvent = new grpc::Method<global::Com.EVBEZO.Yarkon.Agent.Events.SettingsNetworkTrustedNetworkRemoved, global::Com.EVBEZO.Yarkon.Common.YarkonReply>(
        grpc::MethodType.Unary,
        __ServiceName,
        "SendSettingsNetworkTrustedNetworkRemovedEvent",
        __Marshaller_com_evbezo_yarkon_agent_events_SettingsNetworkTrustedNetworkRemoved,
        __Marshaller_com_evbezo_yarkon_common_YarkonReply);

    /// <summary>
    /// This is the batch form of the trusted-network-removed call, path
    /// "/com.evbezo.yarkon.agent.events.YarkonAgentService/SendSettingsNetworkTrustedNetworkRemovedEventList".
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Method<global::Com.EVBEZO.Yarkon.Agent.Events.SettingsNetworkTrustedNetworkRemovedList, global::Com.EVBEZO.Yarkon.Common.YarkonReplyList> __Method_SendSettingsNetworkTrustedNetworkRemovedEventList = new grpc::Method<global::Com.EVBEZO.Yarkon.Agent.Events.SettingsNetworkTrustedNetworkRemovedList, global::Com.EVBEZO.Yarkon.Common.YarkonReplyList>(
        grpc::MethodType.Unary,
        __ServiceName,
        "SendSettingsNetworkTrustedNetworkRemovedEventList",
        __Marshaller_com_evbezo_yarkon_agent_events_SettingsNetworkTrustedNetworkRemovedList,
        __Marshaller_com_evbezo_yarkon_common_YarkonReplyList);

    /// <summary>
    /// The path is "/com.evbezo.yarkon.agent.events.YarkonAgentService/SendSystemAwakeEvent".
    /// Sleep is its own call, SendSystemSleepEvent.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Method<global::Com.EVBEZO.Yarkon.Agent.Events.SystemAwake, global::Com.EVBEZO.Yarkon.Common.YarkonReply> __Method_SendSystemAwakeEvent = new grpc::Method<global::Com.EVBEZO.Yarkon.Agent.Events.SystemAwake, global::Com.EVBEZO.Yarkon.Common.YarkonReply>(
        grpc::MethodType.Unary,
        __ServiceName,
        "SendSystemAwakeEvent",
        __Marshaller_com_evbezo_yarkon_agent_events_SystemAwake,
        __Marshaller_com_evbezo_yarkon_common_YarkonReply);

    /// <summary>
    /// This is the batch form of the awake call, path
    /// "/com.evbezo.yarkon.agent.events.YarkonAgentService/SendSystemAwakeEventList".
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Method<global::Com.EVBEZO.Yarkon.Agent.Events.SystemAwakeList, global::Com.EVBEZO.Yarkon.Common.YarkonReplyList> __Method_SendSystemAwakeEventList = new grpc::Method<global::Com.EVBEZO.Yarkon.Agent.Events.SystemAwakeList, global::Com.EVBEZO.Yarkon.Common.YarkonReplyList>(
        grpc::MethodType.Unary,
        __ServiceName,
        "SendSystemAwakeEventList",
        __Marshaller_com_evbezo_yarkon_agent_events_SystemAwakeList,
        __Marshaller_com_evbezo_yarkon_common_YarkonReplyList);

    /// <summary>
    /// The path is
    /// "/com.evbezo.yarkon.agent.events.YarkonAgentService/SendSettingsNetworkEnableWifiSecurityEvent".
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Method<global::Com.EVBEZO.Yarkon.Agent.Events.SettingsNetworkEnableWifiSecurity, global::Com.EVBEZO.Yarkon.Common.YarkonReply> __Method_SendSettingsNetworkEnableWifiSecurityEvent = new grpc::Method<global::Com.EVBEZO.Yarkon.Agent.Events.SettingsNetworkEnableWifiSecurity, global::Com.EVBEZO.Yarkon.Common.YarkonReply>(
        grpc::MethodType.Unary,
        __ServiceName,
        "SendSettingsNetworkEnableWifiSecurityEvent",
        __Marshaller_com_evbezo_yarkon_agent_events_SettingsNetworkEnableWifiSecurity,
        __Marshaller_com_evbezo_yarkon_common_YarkonReply);

    /// <summary>
    /// This is the batch form of the Wi-Fi-security-on call, path
    /// "/com.evbezo.yarkon.agent.events.YarkonAgentService/SendSettingsNetworkEnableWifiSecurityEventList".
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Method<global::Com.EVBEZO.Yarkon.Agent.Events.SettingsNetworkEnableWifiSecurityList, global::Com.EVBEZO.Yarkon.Common.YarkonReplyList> __Method_SendSettingsNetworkEnableWifiSecurityEventList = new grpc::Method<global::Com.EVBEZO.Yarkon.Agent.Events.SettingsNetworkEnableWifiSecurityList, global::Com.EVBEZO.Yarkon.Common.YarkonReplyList>(
        grpc::MethodType.Unary,
        __ServiceName,
        "SendSettingsNetworkEnableWifiSecurityEventList",
        __Marshaller_com_evbezo_yarkon_agent_events_SettingsNetworkEnableWifiSecurityList,
        __Marshaller_com_evbezo_yarkon_common_YarkonReplyList);

    /// <summary>
    /// The path is "/com.evbezo.yarkon.agent.events.YarkonAgentService/SendSdpLoginFailedEvent".
    /// SendSdpLoginEvent and SendSdpLoginSuccessEvent are separate calls.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Method<global::Com.EVBEZO.Yarkon.Agent.Events.SdpLoginFailed, global::Com.EVBEZO.Yarkon.Common.YarkonReply> __Method_SendSdpLoginFailedEvent = new grpc::Method<global::Com.EVBEZO.Yarkon.Agent.Events.SdpLoginFailed, global::Com.EVBEZO.Yarkon.Common.YarkonReply>(
        grpc::MethodType.Unary,
        __ServiceName,
        "SendSdpLoginFailedEvent",
        __Marshaller_com_evbezo_yarkon_agent_events_SdpLoginFailed,
        __Marshaller_com_evbezo_yarkon_common_YarkonReply);

    /// <summary>
    /// This is the batch form of the login-failed call, path
    /// "/com.evbezo.yarkon.agent.events.YarkonAgentService/SendSdpLoginFailedEventList".
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Method<global::Com.EVBEZO.Yarkon.Agent.Events.SdpLoginFailedList, global::Com.EVBEZO.Yarkon.Common.YarkonReplyList> __Method_SendSdpLoginFailedEventList = new grpc::Method<global::Com.EVBEZO.Yarkon.Agent.Events.SdpLoginFailedList, global::Com.EVBEZO.Yarkon.Common.YarkonReplyList>(
        grpc::MethodType.Unary,
        __ServiceName,
        "SendSdpLoginFailedEventList",
        __Marshaller_com_evbezo_yarkon_agent_events_SdpLoginFailedList,
        __Marshaller_com_evbezo_yarkon_common_YarkonReplyList);

    /// <summary>
    /// The path is
    /// "/com.evbezo.yarkon.agent.events.YarkonAgentService/SendSettingsProtocolsVpnChangedEvent".
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Method<global::Com.EVBEZO.Yarkon.Agent.Events.SettingsProtocolsVpnChanged, global::Com.EVBEZO.Yarkon.Common.YarkonReply> __Method_SendSettingsProtocolsVpnChangedEvent = new grpc::Method<global::Com.EVBEZO.Yarkon.Agent.Events.SettingsProtocolsVpnChanged, global::Com.EVBEZO.Yarkon.Common.YarkonReply>(
        grpc::MethodType.Unary,
        __ServiceName,
        "SendSettingsProtocolsVpnChangedEvent",
        __Marshaller_com_evbezo_yarkon_agent_events_SettingsProtocolsVpnChanged,
        __Marshaller_com_evbezo_yarkon_common_YarkonReply);

    /// <summary>
    /// This is the batch form of the VPN-protocol-changed call, path
    /// "/com.evbezo.yarkon.agent.events.YarkonAgentService/SendSettingsProtocolsVpnChangedEventList".
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Method<global::Com.EVBEZO.Yarkon.Agent.Events.SettingsProtocolsVpnChangedList, global::Com.EVBEZO.Yarkon.Common.YarkonReplyList> __Method_SendSettingsProtocolsVpnChangedEventList = new grpc::Method<global::Com.EVBEZO.Yarkon.Agent.Events.SettingsProtocolsVpnChangedList, global::Com.EVBEZO.Yarkon.Common.YarkonReplyList>(
        grpc::MethodType.Unary,
        __ServiceName,
        "SendSettingsProtocolsVpnChangedEventList",
        __Marshaller_com_evbezo_yarkon_agent_events_SettingsProtocolsVpnChangedList,
        __Marshaller_com_evbezo_yarkon_common_YarkonReplyList);

    /// <summary>
    /// The path is
    /// "/com.evbezo.yarkon.agent.events.YarkonAgentService/SendNetworkDisconnectUserInitiatedEvent".
    /// The app-initiated disconnect is SendNetworkDisconnectAppInitiatedEvent.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Method<global::Com.EVBEZO.Yarkon.Agent.Events.NetworkDisconnectUserInitiated, global::Com.EVBEZO.Yarkon.Common.YarkonReply> __Method_SendNetworkDisconnectUserInitiatedEvent = new grpc::Method<global::Com.EVBEZO.Yarkon.Agent.Events.NetworkDisconnectUserInitiated, global::Com.EVBEZO.Yarkon.Common.YarkonReply>(
        grpc::MethodType.Unary,
        __ServiceName,
        "SendNetworkDisconnectUserInitiatedEvent",
        __Marshaller_com_evbezo_yarkon_agent_events_NetworkDisconnectUserInitiated,
        __Marshaller_com_evbezo_yarkon_common_YarkonReply);

    /// <summary>
    /// This is the batch form of the user-initiated disconnect, path
    /// "/com.evbezo.yarkon.agent.events.YarkonAgentService/SendNetworkDisconnectUserInitiatedEventList".
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Method<global::Com.EVBEZO.Yarkon.Agent.Events.NetworkDisconnectUserInitiatedList, global::Com.EVBEZO.Yarkon.Common.YarkonReplyList> __Method_SendNetworkDisconnectUserInitiatedEventList = new grpc::Method<global::Com.EVBEZO.Yarkon.Agent.Events.NetworkDisconnectUserInitiatedList, global::Com.EVBEZO.Yarkon.Common.YarkonReplyList>(
        grpc::MethodType.Unary,
        __ServiceName,
        "SendNetworkDisconnectUserInitiatedEventList",
        __Marshaller_com_evbezo_yarkon_agent_events_NetworkDisconnectUserInitiatedList,
        __Marshaller_com_evbezo_yarkon_common_YarkonReplyList);

    /// <summary>
    /// The path is
    /// "/com.evbezo.yarkon.agent.events.YarkonAgentService/SendSettingsGeneralDisableConnectOnLaunchEvent".
    /// Its enable partner is SendSettingsGeneralEnableConnectOnLaunchEvent.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Method<global::Com.EVBEZO.Yarkon.Agent.Events.SettingsGeneralDisableConnectOnLaunch, global::Com.EVBEZO.Yarkon.Common.YarkonReply> __Method_SendSettingsGeneralDisableConnectOnLaunchEvent = new grpc::Method<global::Com.EVBEZO.Yarkon.Agent.Events.SettingsGeneralDisableConnectOnLaunch, global::Com.EVBEZO.Yarkon.Common.YarkonReply>(
        grpc::MethodType.Unary,
        __ServiceName,
        "SendSettingsGeneralDisableConnectOnLaunchEvent",
        __Marshaller_com_evbezo_yarkon_agent_events_SettingsGeneralDisableConnectOnLaunch,
        __Marshaller_com_evbezo_yarkon_common_YarkonReply);

    /// <summary>
    /// This is the batch form of the connect-on-launch-off call, path
    /// "/com.evbezo.yarkon.agent.events.YarkonAgentService/SendSettingsGeneralDisableConnectOnLaunchEventList".
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Method<global::Com.EVBEZO.Yarkon.Agent.Events.SettingsGeneralDisableConnectOnLaunchList, global::Com.EVBEZO.Yarkon.Common.YarkonReplyList> __Method_SendSettingsGeneralDisableConnectOnLaunchEventList = new grpc::Method<global::Com.EVBEZO.Yarkon.Agent.Events.SettingsGeneralDisableConnectOnLaunchList, global::Com.EVBEZO.Yarkon.Common.YarkonReplyList>(
        grpc::MethodType.Unary,
        __ServiceName,
        "SendSettingsGeneralDisableConnectOnLaunchEventList",
        __Marshaller_com_evbezo_yarkon_agent_events_SettingsGeneralDisableConnectOnLaunchList,
        __Marshaller_com_evbezo_yarkon_common_YarkonReplyList);

    /// <summary>
    /// The path is "/com.evbezo.yarkon.agent.events.YarkonAgentService/SendWorkspaceLaunchEvent".
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Method<global::Com.EVBEZO.Yarkon.Agent.Events.WorkspaceLaunch, global::Com.EVBEZO.Yarkon.Common.YarkonReply> __Method_SendWorkspaceLaunchEvent = new grpc::Method<global::Com.EVBEZO.Yarkon.Agent.Events.WorkspaceLaunch, global::Com.EVBEZO.Yarkon.Common.YarkonReply>(
        grpc::MethodType.Unary,
        __ServiceName,
        "SendWorkspaceLaunchEvent",
        __Marshaller_com_evbezo_yarkon_agent_events_WorkspaceLaunch,
        __Marshaller_com_evbezo_yarkon_common_YarkonReply);

    /// <summary>
    /// This is the batch form of the workspace-launch call, path
    /// "/com.evbezo.yarkon.agent.events.YarkonAgentService/SendWorkspaceLaunchEventList".
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Method<global::Com.EVBEZO.Yarkon.Agent.Events.WorkspaceLaunchList, global::Com.EVBEZO.Yarkon.Common.YarkonReplyList> __Method_SendWorkspaceLaunchEventList = new grpc::Method<global::Com.EVBEZO.Yarkon.Agent.Events.WorkspaceLaunchList, global::Com.EVBEZO.Yarkon.Common.YarkonReplyList>(
        grpc::MethodType.Unary,
        __ServiceName,
        "SendWorkspaceLaunchEventList",
        __Marshaller_com_evbezo_yarkon_agent_events_WorkspaceLaunchList,
        __Marshaller_com_evbezo_yarkon_common_YarkonReplyList);

    /// <summary>
    /// The path is
    /// "/com.evbezo.yarkon.agent.events.YarkonAgentService/SendNetworkConnectSuccessEvent".
    /// Failure is its own call, SendNetworkConnectFailureEvent.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Method<global::Com.EVBEZO.Yarkon.Agent.Events.NetworkConnectSuccess, global::Com.EVBEZO.Yarkon.Common.YarkonReply> __Method_SendNetworkConnectSuccessEvent = new grpc::Method<global::Com.EVBEZO.Yarkon.Agent.Events.NetworkConnectSuccess, global::Com.EVBEZO.Yarkon.Common.YarkonReply>(
        grpc::MethodType.Unary,
        __ServiceName,
        "SendNetworkConnectSuccessEvent",
        __Marshaller_com_evbezo_yarkon_agent_events_NetworkConnectSuccess,
        __Marshaller_com_evbezo_yarkon_common_YarkonReply);

    /// <summary>
    /// This is the batch form of the connect-success call, path
    /// "/com.evbezo.yarkon.agent.events.YarkonAgentService/SendNetworkConnectSuccessEventList".
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Method<global::Com.EVBEZO.Yarkon.Agent.Events.NetworkConnectSuccessList, global::Com.EVBEZO.Yarkon.Common.YarkonReplyList> __Method_SendNetworkConnectSuccessEventList = new grpc::Method<global::Com.EVBEZO.Yarkon.Agent.Events.NetworkConnectSuccessList, global::Com.EVBEZO.Yarkon.Common.YarkonReplyList>(
        grpc::MethodType.Unary,
        __ServiceName,
        "SendNetworkConnectSuccessEventList",
        __Marshaller_com_evbezo_yarkon_agent_events_NetworkConnectSuccessList,
        __Marshaller_com_evbezo_yarkon_common_YarkonReplyList);

    /// <summary>
    /// The path is
    /// "/com.evbezo.yarkon.agent.events.YarkonAgentService/SendSettingsGeneralEnableAutoLaunchEvent".
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Method<global::Com.EVBEZO.Yarkon.Agent.Events.SettingsGeneralEnableAutoLaunch, global::Com.EVBEZO.Yarkon.Common.YarkonReply> __Method_SendSettingsGeneralEnableAutoLaunchEvent = new grpc::Method<global::Com.EVBEZO.Yarkon.Agent.Events.SettingsGeneralEnableAutoLaunch, global::Com.EVBEZO.Yarkon.Common.YarkonReply>(
        grpc::MethodType.Unary,
        __ServiceName,
        "SendSettingsGeneralEnableAutoLaunchEvent",
        __Marshaller_com_evbezo_yarkon_agent_events_SettingsGeneralEnableAutoLaunch,
        __Marshaller_com_evbezo_yarkon_common_YarkonReply);

    /// <summary>
    /// This is the batch form of the auto-launch-on call, path
    /// "/com.evbezo.yarkon.agent.events.YarkonAgentService/SendSettingsGeneralEnableAutoLaunchEventList".
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Method<global::Com.EVBEZO.Yarkon.Agent.Events.SettingsGeneralEnableAutoLaunchList, global::Com.EVBEZO.Yarkon.Common.YarkonReplyList> __Method_SendSettingsGeneralEnableAutoLaunchEventList = new grpc::Method<global::Com.EVBEZO.Yarkon.Agent.Events.SettingsGeneralEnableAutoLaunchList, global::Com.EVBEZO.Yarkon.Common.YarkonReplyList>(
        grpc::MethodType.Unary,
        __ServiceName,
        "SendSettingsGeneralEnableAutoLaunchEventList",
        __Marshaller_com_evbezo_yarkon_agent_events_SettingsGeneralEnableAutoLaunchList,
        __Marshaller_com_evbezo_yarkon_common_YarkonReplyList);

    /// <summary>
    /// The path is
    /// "/com.evbezo.yarkon.agent.events.YarkonAgentService/SendNetworkConnectFailureEvent".
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Method<global::Com.EVBEZO.Yarkon.Agent.Events.NetworkConnectFailure, global::Com.EVBEZO.Yarkon.Common.YarkonReply> __Method_SendNetworkConnectFailureEvent = new grpc::Method<global::Com.EVBEZO.Yarkon.Agent.Events.NetworkConnectFailure, global::Com.EVBEZO.Yarkon.Common.YarkonReply>(
        grpc::MethodType.Unary,
        __ServiceName,
        "SendNetworkConnectFailureEvent",
        __Marshaller_com_evbezo_yarkon_agent_events_NetworkConnectFailure,
        __Marshaller_com_evbezo_yarkon_common_YarkonReply);

    /// <summary>
    /// This is the batch form of the connect-failure call, path
    /// "/com.evbezo.yarkon.agent.events.YarkonAgentService/SendNetworkConnectFailureEventList".
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Method<global::Com.EVBEZO.Yarkon.Agent.Events.NetworkConnectFailureList, global::Com.EVBEZO.Yarkon.Common.YarkonReplyList> __Method_SendNetworkConnectFailureEventList = new grpc::Method<global::Com.EVBEZO.Yarkon.Agent.Events.NetworkConnectFailureList, global::Com.EVBEZO.Yarkon.Common.YarkonReplyList>(
        grpc::MethodType.Unary,
        __ServiceName,
        "SendNetworkConnectFailureEventList",
        __Marshaller_com_evbezo_yarkon_agent_events_NetworkConnectFailureList,
        __Marshaller_com_evbezo_yarkon_common_YarkonReplyList);

    /// <summary>
    /// The path is
    /// "/com.evbezo.yarkon.agent.events.YarkonAgentService/SendSettingsGeneralEnableSendAnalyticsReportEvent".
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Method<global::Com.EVBEZO.Yarkon.Agent.Events.SettingsGeneralEnableSendAnalyticsReport, global::Com.EVBEZO.Yarkon.Common.YarkonReply> __Method_SendSettingsGeneralEnableSendAnalyticsReportEvent = new grpc::Method<global::Com.EVBEZO.Yarkon.Agent.Events.SettingsGeneralEnableSendAnalyticsReport, global::Com.EVBEZO.Yarkon.Common.YarkonReply>(
        grpc::MethodType.Unary,
        __ServiceName,
        "SendSettingsGeneralEnableSendAnalyticsReportEvent",
        __Marshaller_com_evbezo_yarkon_agent_events_SettingsGeneralEnableSendAnalyticsReport,
        __Marshaller_com_evbezo_yarkon_common_YarkonReply);

    /// <summary>
    /// This is the batch form of the analytics-on call, path
    /// "/com.evbezo.yarkon.agent.events.YarkonAgentService/SendSettingsGeneralEnableSendAnalyticsReportEventList".
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Method<global::Com.EVBEZO.Yarkon.Agent.Events.SettingsGeneralEnableSendAnalyticsReportList, global::Com.EVBEZO.Yarkon.Common.YarkonReplyList> __Method_SendSettingsGeneralEnableSendAnalyticsReportEventList = new grpc::Method<global::Com.EVBEZO.Yarkon.Agent.Events.SettingsGeneralEnableSendAnalyticsReportList, global::Com.EVBEZO.Yarkon.Common.YarkonReplyList>(
        grpc::MethodType.Unary,
        __ServiceName,
        "SendSettingsGeneralEnableSendAnalyticsReportEventList",
        __Marshaller_com_evbezo_yarkon_agent_events_SettingsGeneralEnableSendAnalyticsReportList,
        __Marshaller_com_evbezo_yarkon_common_YarkonReplyList);

    /// <summary>
    /// The path is
    /// "/com.evbezo.yarkon.agent.events.YarkonAgentService/SendTrafficSwgUrlWarnEvent".
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Method<global::Com.EVBEZO.Yarkon.Agent.Events.TrafficSwgUrlWarn, global::Com.EVBEZO.Yarkon.Common.YarkonReply> __Method_SendTrafficSwgUrlWarnEvent = new grpc::Method<global::Com.EVBEZO.Yarkon.Agent.Events.TrafficSwgUrlWarn, global::Com.EVBEZO.Yarkon.Common.YarkonReply>(
        grpc::MethodType.Unary,
        __ServiceName,
        "SendTrafficSwgUrlWarnEvent",
        __Marshaller_com_evbezo_yarkon_agent_events_TrafficSwgUrlWarn,
        __Marshaller_com_evbezo_yarkon_common_YarkonReply);

    /// <summary>
    /// This is the batch form of the URL-warn call, path
    /// "/com.evbezo.yarkon.agent.events.YarkonAgentService/SendTrafficSwgUrlWarnEventList".
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Method<global::Com.EVBEZO.Yarkon.Agent.Events.TrafficSwgUrlWarnList, global::Com.EVBEZO.Yarkon.Common.YarkonReplyList> __Method_SendTrafficSwgUrlWarnEventList = new grpc::Method<global::Com.EVBEZO.Yarkon.Agent.Events.TrafficSwgUrlWarnList, global::Com.EVBEZO.Yarkon.Common.YarkonReplyList>(
        grpc::MethodType.Unary,
        __ServiceName,
        "SendTrafficSwgUrlWarnEventList",
        __Marshaller_com_evbezo_yarkon_agent_events_TrafficSwgUrlWarnList,
        __Marshaller_com_evbezo_yarkon_common_YarkonReplyList);

    /// <summary>
    /// The path is
    /// "/com.evbezo.yarkon.agent.events.YarkonAgentService/SendNetworkChooseNetworkEvent".
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Method<global::Com.EVBEZO.Yarkon.Agent.Events.NetworkChooseNetwork, global::Com.EVBEZO.Yarkon.Common.YarkonReply> __Method_SendNetworkChooseNetworkEvent = new grpc::Method<global::Com.EVBEZO.Yarkon.Agent.Events.NetworkChooseNetwork, global::Com.EVBEZO.Yarkon.Common.YarkonReply>(
        grpc::MethodType.Unary,
        __ServiceName,
        "SendNetworkChooseNetworkEvent",
        __Marshaller_com_evbezo_yarkon_agent_events_NetworkChooseNetwork,
        __Marshaller_com_evbezo_yarkon_common_YarkonReply);

    /// <summary>
    /// This is the batch form of the choose-network call, path
    /// "/com.evbezo.yarkon.agent.events.YarkonAgentService/SendNetworkChooseNetworkEventList".
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Method<global::Com.EVBEZO.Yarkon.Agent.Events.NetworkChooseNetworkList, global::Com.EVBEZO.Yarkon.Common.YarkonReplyList> __Method_SendNetworkChooseNetworkEventList = new grpc::Method<global::Com.EVBEZO.Yarkon.Agent.Events.NetworkChooseNetworkList, global::Com.EVBEZO.Yarkon.Common.YarkonReplyList>(
        grpc::MethodType.Unary,
        __ServiceName,
        "SendNetworkChooseNetworkEventList",
        __Marshaller_com_evbezo_yarkon_agent_events_NetworkChooseNetworkList,
        __Marshaller_com_evbezo_yarkon_common_YarkonReplyList);

    /// <summary>
    /// The path is
    /// "/com.evbezo.yarkon.agent.events.YarkonAgentService/SendSettingsNetworkTrustedNetworkAddedEvent".
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Method<global::Com.EVBEZO.Yarkon.Agent.Events.SettingsNetworkTrustedNetworkAdded, global::Com.EVBEZO.Yarkon.Common.YarkonReply> __Method_SendSettingsNetworkTrustedNetworkAddedEvent = new grpc::Method<global::Com.EVBEZO.Yarkon.Agent.Events.SettingsNetworkTrustedNetworkAdded, global::Com.EVBEZO.Yarkon.Common.YarkonReply>(
        grpc::MethodType.Unary,
        __ServiceName,
        "SendSettingsNetworkTrustedNetworkAddedEvent",
        __Marshaller_com_evbezo_yarkon_agent_events_SettingsNetworkTrustedNetworkAdded,
        __Marshaller_com_evbezo_yarkon_common_YarkonReply);

    /// <summary>
    /// This is the batch form of the trusted-network-added call, path
    /// "/com.evbezo.yarkon.agent.events.YarkonAgentService/SendSettingsNetworkTrustedNetworkAddedEventList".
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Method<global::Com.EVBEZO.Yarkon.Agent.Events.SettingsNetworkTrustedNetworkAddedList, global::Com.EVBEZO.Yarkon.Common.YarkonReplyList> __Method_SendSettingsNetworkTrustedNetworkAddedEventList = new grpc::Method<global::Com.EVBEZO.Yarkon.Agent.Events.SettingsNetworkTrustedNetworkAddedList, global::Com.EVBEZO.Yarkon.Common.YarkonReplyList>(
        grpc::MethodType.Unary,
        __ServiceName,
        "SendSettingsNetworkTrustedNetworkAddedEventList",
        __Marshaller_com_evbezo_yarkon_agent_events_SettingsNetworkTrustedNetworkAddedList,
        __Marshaller_com_evbezo_yarkon_common_YarkonReplyList);

    /// <summary>
    /// The path is "/com.evbezo.yarkon.agent.events.YarkonAgentService/SendSdpLoginSuccessEvent".
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Method<global::Com.EVBEZO.Yarkon.Agent.Events.SdpLoginSuccess, global::Com.EVBEZO.Yarkon.Common.YarkonReply> __Method_SendSdpLoginSuccessEvent = new grpc::Method<global::Com.EVBEZO.Yarkon.Agent.Events.SdpLoginSuccess, global::Com.EVBEZO.Yarkon.Common.YarkonReply>(
        grpc::MethodType.Unary,
        __ServiceName,
        "SendSdpLoginSuccessEvent",
        __Marshaller_com_evbezo_yarkon_agent_events_SdpLoginSuccess,
        __Marshaller_com_evbezo_yarkon_common_YarkonReply);

    /// <summary>
    /// This is the batch form of the login-success call, path
    /// "/com.evbezo.yarkon.agent.events.YarkonAgentService/SendSdpLoginSuccessEventList".
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Method<global::Com.EVBEZO.Yarkon.Agent.Events.SdpLoginSuccessList, global::Com.EVBEZO.Yarkon.Common.YarkonReplyList> __Method_SendSdpLoginSuccessEventList = new grpc::Method<global::Com.EVBEZO.Yarkon.Agent.Events.SdpLoginSuccessList, global::Com.EVBEZO.Yarkon.Common.YarkonReplyList>(
        grpc::MethodType.Unary,
        __ServiceName,
        "SendSdpLoginSuccessEventList",
        __Marshaller_com_evbezo_yarkon_agent_events_SdpLoginSuccessList,
        __Marshaller_com_evbezo_yarkon_common_YarkonReplyList);

    /// <summary>
    /// The wire name keeps the doubled "Support" of the type name. The path is
    /// "/com.evbezo.yarkon.agent.events.YarkonAgentService/SendSupportSupportRunTroubleshootingStartEvent".
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Method<global::Com.EVBEZO.Yarkon.Agent.Events.SupportSupportRunTroubleshootingStart, global::Com.EVBEZO.Yarkon.Common.YarkonReply> __Method_SendSupportSupportRunTroubleshootingStartEvent = new grpc::Method<global::Com.EVBEZO.Yarkon.Agent.Events.SupportSupportRunTroubleshootingStart, global::Com.EVBEZO.Yarkon.Common.YarkonReply>(
        grpc::MethodType.Unary,
        __ServiceName,
        "SendSupportSupportRunTroubleshootingStartEvent",
        __Marshaller_com_evbezo_yarkon_agent_events_SupportSupportRunTroubleshootingStart,
        __Marshaller_com_evbezo_yarkon_common_YarkonReply);

    /// <summary>
    /// This is the batch form of the troubleshooting-start call, path
    /// "/com.evbezo.yarkon.agent.events.YarkonAgentService/SendSupportSupportRunTroubleshootingStartEventList".
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Method<global::Com.EVBEZO.Yarkon.Agent.Events.SupportSupportRunTroubleshootingStartList, global::Com.EVBEZO.Yarkon.Common.YarkonReplyList> __Method_SendSupportSupportRunTroubleshootingStartEventList = new grpc::Method<global::Com.EVBEZO.Yarkon.Agent.Events.SupportSupportRunTroubleshootingStartList, global::Com.EVBEZO.Yarkon.Common.YarkonReplyList>(
        grpc::MethodType.Unary,
        __ServiceName,
        "SendSupportSupportRunTroubleshootingStartEventList",
        __Marshaller_com_evbezo_yarkon_agent_events_SupportSupportRunTroubleshootingStartList,
        __Marshaller_com_evbezo_yarkon_common_YarkonReplyList);

    /// <summary>
    /// The path is "/com.evbezo.yarkon.agent.events.YarkonAgentService/SendSdpSocketDroppedEvent".
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Method<global::Com.EVBEZO.Yarkon.Agent.Events.SdpSocketDropped, global::Com.EVBEZO.Yarkon.Common.YarkonReply> __Method_SendSdpSocketDroppedEvent = new grpc::Method<global::Com.EVBEZO.Yarkon.Agent.Events.SdpSocketDropped, global::Com.EVBEZO.Yarkon.Common.YarkonReply>(
        grpc::MethodType.Unary,
        __ServiceName,
        "SendSdpSocketDroppedEvent",
        __Marshaller_com_evbezo_yarkon_agent_events_SdpSocketDropped,
        __Marshaller_com_evbezo_yarkon_common_YarkonReply);

    /// <summary>
    /// This is the batch form of the dropped-socket call, path
    /// "/com.evbezo.yarkon.agent.events.YarkonAgentService/SendSdpSocketDroppedEventList".
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Method<global::Com.EVBEZO.Yarkon.Agent.Events.SdpSocketDroppedList, global::Com.EVBEZO.Yarkon.Common.YarkonReplyList> __Method_SendSdpSocketDroppedEventList = new grpc::Method<global::Com.EVBEZO.Yarkon.Agent.Events.SdpSocketDroppedList, global::Com.EVBEZO.Yarkon.Common.YarkonReplyList>(
        grpc::MethodType.Unary,
        __ServiceName,
        "SendSdpSocketDroppedEventList",
        __Marshaller_com_evbezo_yarkon_agent_events_SdpSocketDroppedList,
        __Marshaller_com_evbezo_yarkon_common_YarkonReplyList);

    /// <summary>
    /// The path is
    /// "/com.evbezo.yarkon.agent.events.YarkonAgentService/SendSettingsGeneralEnableStartMinimizedEvent".
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Method<global::Com.EVBEZO.Yarkon.Agent.Events.SettingsGeneralEnableStartMinimized, global::Com.EVBEZO.Yarkon.Common.YarkonReply> __Method_SendSettingsGeneralEnableStartMinimizedEvent = new grpc::Method<global::Com.EVBEZO.Yarkon.Agent.Events.SettingsGeneralEnableStartMinimized, global::Com.EVBEZO.Yarkon.Common.YarkonReply>(
        grpc::MethodType.Unary,
        __ServiceName,
        "SendSettingsGeneralEnableStartMinimizedEvent",
        __Marshaller_com_evbezo_yarkon_agent_events_SettingsGeneralEnableStartMinimized,
        __Marshaller_com_evbezo_yarkon_common_YarkonReply);

    /// <summary>
    /// This is the batch form of the start-minimized-on call, path
    /// "/com.evbezo.yarkon.agent.events.YarkonAgentService/SendSettingsGeneralEnableStartMinimizedEventList".
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Method<global::Com.EVBEZO.Yarkon.Agent.Events.SettingsGeneralEnableStartMinimizedList, global::Com.EVBEZO.Yarkon.Common.YarkonReplyList> __Method_SendSettingsGeneralEnableStartMinimizedEventList = new grpc::Method<global::Com.EVBEZO.Yarkon.Agent.Events.SettingsGeneralEnableStartMinimizedList, global::Com.EVBEZO.Yarkon.Common.YarkonReplyList>(
        grpc::MethodType.Unary,
        __ServiceName,
        "SendSettingsGeneralEnableStartMinimizedEventList",
        __Marshaller_com_evbezo_yarkon_agent_events_SettingsGeneralEnableStartMinimizedList,
        __Marshaller_com_evbezo_yarkon_common_YarkonReplyList);

    /// <summary>
    /// The path is "/com.evbezo.yarkon.agent.events.YarkonAgentService/SendWorkspaceLogoutEvent".
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Method<global::Com.EVBEZO.Yarkon.Agent.Events.WorkspaceLogout, global::Com.EVBEZO.Yarkon.Common.YarkonReply> __Method_SendWorkspaceLogoutEvent = new grpc::Method<global::Com.EVBEZO.Yarkon.Agent.Events.WorkspaceLogout, global::Com.EVBEZO.Yarkon.Common.YarkonReply>(
        grpc::MethodType.Unary,
        __ServiceName,
        "SendWorkspaceLogoutEvent",
        __Marshaller_com_evbezo_yarkon_agent_events_WorkspaceLogout,
        __Marshaller_com_evbezo_yarkon_common_YarkonReply);

    /// <summary>
    /// This is the batch form of the workspace-logout call, path
    /// "/com.evbezo.yarkon.agent.events.YarkonAgentService/SendWorkspaceLogoutEventList".
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Method<global::Com.EVBEZO.Yarkon.Agent.Events.WorkspaceLogoutList, global::Com.EVBEZO.Yarkon.Common.YarkonReplyList> __Method_SendWorkspaceLogoutEventList = new grpc::Method<global::Com.EVBEZO.Yarkon.Agent.Events.WorkspaceLogoutList, global::Com.EVBEZO.Yarkon.Common.YarkonReplyList>(
        grpc::MethodType.Unary,
        __ServiceName,
        "SendWorkspaceLogoutEventList",
        __Marshaller_com_evbezo_yarkon_agent_events_WorkspaceLogoutList,
        __Marshaller_com_evbezo_yarkon_common_YarkonReplyList);

    /// <summary>
    /// The path is
    /// "/com.evbezo.yarkon.agent.events.YarkonAgentService/SendSettingsGeneralEnableSendCrashReportEvent".
    /// Its disable partner is SendSettingsGeneralDisableSendCrashReportEvent.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Method<global::Com.EVBEZO.Yarkon.Agent.Events.SettingsGeneralEnableSendCrashReport, global::Com.EVBEZO.Yarkon.Common.YarkonReply> __Method_SendSettingsGeneralEnableSendCrashReportEvent = new grpc::Method<global::Com.EVBEZO.Yarkon.Agent.Events.SettingsGeneralEnableSendCrashReport, global::Com.EVBEZO.Yarkon.Common.YarkonReply>(
        grpc::MethodType.Unary,
        __ServiceName,
        "SendSettingsGeneralEnableSendCrashReportEvent",
        __Marshaller_com_evbezo_yarkon_agent_events_SettingsGeneralEnableSendCrashReport,
        __Marshaller_com_evbezo_yarkon_common_YarkonReply);

    /// <summary>
    /// This is the batch form of the crash-report-on call, path
    /// "/com.evbezo.yarkon.agent.events.YarkonAgentService/SendSettingsGeneralEnableSendCrashReportEventList".
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Method<global::Com.EVBEZO.Yarkon.Agent.Events.SettingsGeneralEnableSendCrashReportList, global::Com.EVBEZO.Yarkon.Common.YarkonReplyList> __Method_SendSettingsGeneralEnableSendCrashReportEventList = new grpc::Method<global::Com.EVBEZO.Yarkon.Agent.Events.SettingsGeneralEnableSendCrashReportList, global::Com.EVBEZO.Yarkon.Common.YarkonReplyList>(
        grpc::MethodType.Unary,
        __ServiceName,
        "SendSettingsGeneralEnableSendCrashReportEventList",
        __Marshaller_com_evbezo_yarkon_agent_events_SettingsGeneralEnableSendCrashReportList,
        __Marshaller_com_evbezo_yarkon_common_YarkonReplyList);

    /// <summary>
    /// The path is
    /// "/com.evbezo.yarkon.agent.events.YarkonAgentService/SendSupportUserGuidesEnterEvent".
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Method<global::Com.EVBEZO.Yarkon.Agent.Events.SupportUserGuidesEnter, global::Com.EVBEZO.Yarkon.Common.YarkonReply> __Method_SendSupportUserGuidesEnterEvent = new grpc::Method<global::Com.EVBEZO.Yarkon.Agent.Events.SupportUserGuidesEnter, global::Com.EVBEZO.Yarkon.Common.YarkonReply>(
        grpc::MethodType.Unary,
        __ServiceName,
        "SendSupportUserGuidesEnterEvent",
        __Marshaller_com_evbezo_yarkon_agent_events_SupportUserGuidesEnter,
        __Marshaller_com_evbezo_yarkon_common_YarkonReply);

    /// <summary>
    /// This is the batch form of the user-guides call, path
    /// "/com.evbezo.yarkon.agent.events.YarkonAgentService/SendSupportUserGuidesEnterEventList".
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Method<global::Com.EVBEZO.Yarkon.Agent.Events.SupportUserGuidesEnterList, global::Com.EVBEZO.Yarkon.Common.YarkonReplyList> __Method_SendSupportUserGuidesEnterEventList = new grpc::Method<global::Com.EVBEZO.Yarkon.Agent.Events.SupportUserGuidesEnterList, global::Com.EVBEZO.Yarkon.Common.YarkonReplyList>(
        grpc::MethodType.Unary,
        __ServiceName,
        "SendSupportUserGuidesEnterEventList",
        __Marshaller_com_evbezo_yarkon_agent_events_SupportUserGuidesEnterList,
        __Marshaller_com_evbezo_yarkon_common_YarkonReplyList);

    /// <summary>
    /// The path is
    /// "/com.evbezo.yarkon.agent.events.YarkonAgentService/SendSettingsGeneralEnableConnectOnLaunchEvent".
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Method<global::Com.EVBEZO.Yarkon.Agent.Events.SettingsGeneralEnableConnectOnLaunch, global::Com.EVBEZO.Yarkon.Common.YarkonReply> __Method_SendSettingsGeneralEnableConnectOnLaunchEvent = new grpc::Method<global::Com.EVBEZO.Yarkon.Agent.Events.SettingsGeneralEnableConnectOnLaunch, global::Com.EVBEZO.Yarkon.Common.YarkonReply>(
        grpc::MethodType.Unary,
        __ServiceName,
        "SendSettingsGeneralEnableConnectOnLaunchEvent",
        __Marshaller_com_evbezo_yarkon_agent_events_SettingsGeneralEnableConnectOnLaunch,
        __Marshaller_com_evbezo_yarkon_common_YarkonReply);

    /// <summary>
    /// This is the batch form of the connect-on-launch-on call, path
    /// "/com.evbezo.yarkon.agent.events.YarkonAgentService/SendSettingsGeneralEnableConnectOnLaunchEventList".
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Method<global::Com.EVBEZO.Yarkon.Agent.Events.SettingsGeneralEnableConnectOnLaunchList, global::Com.EVBEZO.Yarkon.Common.YarkonReplyList> __Method_SendSettingsGeneralEnableConnectOnLaunchEventList = new grpc::Method<global::Com.EVBEZO.Yarkon.Agent.Events.SettingsGeneralEnableConnectOnLaunchList, global::Com.EVBEZO.Yarkon.Common.YarkonReplyList>(
        grpc::MethodType.Unary,
        __ServiceName,
        "SendSettingsGeneralEnableConnectOnLaunchEventList",
        __Marshaller_com_evbezo_yarkon_agent_events_SettingsGeneralEnableConnectOnLaunchList,
        __Marshaller_com_evbezo_yarkon_common_YarkonReplyList);

    /// <summary>
    /// The path is
    /// "/com.evbezo.yarkon.agent.events.YarkonAgentService/SendSettingsGeneralEnableNotificationsEvent".
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Method<global::Com.EVBEZO.Yarkon.Agent.Events.SettingsGeneralEnableNotifications, global::Com.EVBEZO.Yarkon.Common.YarkonReply> __Method_SendSettingsGeneralEnableNotificationsEvent = new grpc::Method<global::Com.EVBEZO.Yarkon.Agent.Events.SettingsGeneralEnableNotifications, global::Com.EVBEZO.Yarkon.Common.YarkonReply>(
        grpc::MethodType.Unary,
        __ServiceName,
        "SendSettingsGeneralEnableNotificationsEvent",
        __Marshaller_com_evbezo_yarkon_agent_events_SettingsGeneralEnableNotifications,
        __Marshaller_com_evbezo_yarkon_common_YarkonReply);

    /// <summary>
    /// This is the batch form of the notifications-on call, path
    /// "/com.evbezo.yarkon.agent.events.YarkonAgentService/SendSettingsGeneralEnableNotificationsEventList".
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Method<global::Com.EVBEZO.Yarkon.Agent.Events.SettingsGeneralEnableNotificationsList, global::Com.EVBEZO.Yarkon.Common.YarkonReplyList> __Method_SendSettingsGeneralEnableNotificationsEventList = new grpc::Method<global::Com.EVBEZO.Yarkon.Agent.Events.SettingsGeneralEnableNotificationsList, global::Com.EVBEZO.Yarkon.Common.YarkonReplyList>(
        grpc::MethodType.Unary,
        __ServiceName,
        "SendSettingsGeneralEnableNotificationsEventList",
        __Marshaller_com_evbezo_yarkon_agent_events_SettingsGeneralEnableNotificationsList,
        __Marshaller_com_evbezo_yarkon_common_YarkonReplyList);

    /// <summary>
    /// The path is "/com.evbezo.yarkon.agent.events.YarkonAgentService/SendDeviceRegisterEvent".
    /// The success and failure outcomes have their own calls.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Method<global::Com.EVBEZO.Yarkon.Agent.Events.DeviceRegister, global::Com.EVBEZO.Yarkon.Common.YarkonReply> __Method_SendDeviceRegisterEvent = new grpc::Method<global::Com.EVBEZO.Yarkon.Agent.Events.DeviceRegister, global::Com.EVBEZO.Yarkon.Common.YarkonReply>(
        grpc::MethodType.Unary,
        __ServiceName,
        "SendDeviceRegisterEvent",
        __Marshaller_com_evbezo_yarkon_agent_events_DeviceRegister,
        __Marshaller_com_evbezo_yarkon_common_YarkonReply);

    /// <summary>
    /// This is the batch form of the registration-attempt call, path
    /// "/com.evbezo.yarkon.agent.events.YarkonAgentService/SendDeviceRegisterEventList".
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Method<global::Com.EVBEZO.Yarkon.Agent.Events.DeviceRegisterList, global::Com.EVBEZO.Yarkon.Common.YarkonReplyList> __Method_SendDeviceRegisterEventList = new grpc::Method<global::Com.EVBEZO.Yarkon.Agent.Events.DeviceRegisterList, global::Com.EVBEZO.Yarkon.Common.YarkonReplyList>(
        grpc::MethodType.Unary,
        __ServiceName,
        "SendDeviceRegisterEventList",
        __Marshaller_com_evbezo_yarkon_agent_events_DeviceRegisterList,
        __Marshaller_com_evbezo_yarkon_common_YarkonReplyList);

    /// <summary>
    /// The path is
    /// "/com.evbezo.yarkon.agent.events.YarkonAgentService/SendSettingsGeneralEnableAutomaticUpdatesEvent".
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Method<global::Com.EVBEZO.Yarkon.Agent.Events.SettingsGeneralEnableAutomaticUpdates, global::Com.EVBEZO.Yarkon.Common.YarkonReply> __Method_SendSettingsGeneralEnableAutomaticUpdatesEvent = new grpc::Method<global::Com.EVBEZO.Yarkon.Agent.Events.SettingsGeneralEnableAutomaticUpdates, global::Com.EVBEZO.Yarkon.Common.YarkonReply>(
        grpc::MethodType.Unary,
        __ServiceName,
        "SendSettingsGeneralEnableAutomaticUpdatesEvent",
        __Marshaller_com_evbezo_yarkon_agent_events_SettingsGeneralEnableAutomaticUpdates,
        __Marshaller_com_evbezo_yarkon_common_YarkonReply);

    /// <summary>
    /// This is the batch form of the automatic-updates-on call, path
    /// "/com.evbezo.yarkon.agent.events.YarkonAgentService/SendSettingsGeneralEnableAutomaticUpdatesEventList".
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Method<global::Com.EVBEZO.Yarkon.Agent.Events.SettingsGeneralEnableAutomaticUpdatesList, global::Com.EVBEZO.Yarkon.Common.YarkonReplyList> __Method_SendSettingsGeneralEnableAutomaticUpdatesEventList = new grpc::Method<global::Com.EVBEZO.Yarkon.Agent.Events.SettingsGeneralEnableAutomaticUpdatesList, global::Com.EVBEZO.Yarkon.Common.YarkonReplyList>(
        grpc::MethodType.Unary,
        __ServiceName,
        "SendSettingsGeneralEnableAutomaticUpdatesEventList",
        __Marshaller_com_evbezo_yarkon_agent_events_SettingsGeneralEnableAutomaticUpdatesList,
        __Marshaller_com_evbezo_yarkon_common_YarkonReplyList);

    /// <summary>
    /// The path is
    /// "/com.evbezo.yarkon.agent.events.YarkonAgentService/SendNetworkConnectUserInitiatedEvent".
    /// The app-initiated connect is SendNetworkConnectAppInitiatedEvent.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Method<global::Com.EVBEZO.Yarkon.Agent.Events.NetworkConnectUserInitiated, global::Com.EVBEZO.Yarkon.Common.YarkonReply> __Method_SendNetworkConnectUserInitiatedEvent = new grpc::Method<global::Com.EVBEZO.Yarkon.Agent.Events.NetworkConnectUserInitiated, global::Com.EVBEZO.Yarkon.Common.YarkonReply>(
        grpc::MethodType.Unary,
        __ServiceName,
        "SendNetworkConnectUserInitiatedEvent",
        __Marshaller_com_evbezo_yarkon_agent_events_NetworkConnectUserInitiated,
        __Marshaller_com_evbezo_yarkon_common_YarkonReply);

    /// <summary>
    /// This is the batch form of the user-initiated connect, path
    /// "/com.evbezo.yarkon.agent.events.YarkonAgentService/SendNetworkConnectUserInitiatedEventList".
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Method<global::Com.EVBEZO.Yarkon.Agent.Events.NetworkConnectUserInitiatedList, global::Com.EVBEZO.Yarkon.Common.YarkonReplyList> __Method_SendNetworkConnectUserInitiatedEventList = new grpc::Method<global::Com.EVBEZO.Yarkon.Agent.Events.NetworkConnectUserInitiatedList, global::Com.EVBEZO.Yarkon.Common.YarkonReplyList>(
        grpc::MethodType.Unary,
        __ServiceName,
        "SendNetworkConnectUserInitiatedEventList",
        __Marshaller_com_evbezo_yarkon_agent_events_NetworkConnectUserInitiatedList,
        __Marshaller_com_evbezo_yarkon_common_YarkonReplyList);

    /// <summary>
    /// The path is
    /// "/com.evbezo.yarkon.agent.events.YarkonAgentService/SendSettingsNetworkDisableAlwaysOnEvent".
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Method<global::Com.EVBEZO.Yarkon.Agent.Events.SettingsNetworkDisableAlwaysOn, global::Com.EVBEZO.Yarkon.Common.YarkonReply> __Method_SendSettingsNetworkDisableAlwaysOnEvent = new grpc::Method<global::Com.EVBEZO.Yarkon.Agent.Events.SettingsNetworkDisableAlwaysOn, global::Com.EVBEZO.Yarkon.Common.YarkonReply>(
        grpc::MethodType.Unary,
        __ServiceName,
        "SendSettingsNetworkDisableAlwaysOnEvent",
        __Marshaller_com_evbezo_yarkon_agent_events_SettingsNetworkDisableAlwaysOn,
        __Marshaller_com_evbezo_yarkon_common_YarkonReply);

    /// <summary>
    /// This is the batch form of the always-on-off call, path
    /// "/com.evbezo.yarkon.agent.events.YarkonAgentService/SendSettingsNetworkDisableAlwaysOnEventList".
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Method<global::Com.EVBEZO.Yarkon.Agent.Events.SettingsNetworkDisableAlwaysOnList, global::Com.EVBEZO.Yarkon.Common.YarkonReplyList> __Method_SendSettingsNetworkDisableAlwaysOnEventList = new grpc::Method<global::Com.EVBEZO.Yarkon.Agent.Events.SettingsNetworkDisableAlwaysOnList, global::Com.EVBEZO.Yarkon.Common.YarkonReplyList>(
        grpc::MethodType.Unary,
        __ServiceName,
        "SendSettingsNetworkDisableAlwaysOnEventList",
        __Marshaller_com_evbezo_yarkon_agent_events_SettingsNetworkDisableAlwaysOnList,
        __Marshaller_com_evbezo_yarkon_common_YarkonReplyList);

    /// <summary>
    /// The path is "/com.evbezo.yarkon.agent.events.YarkonAgentService/SendSystemSleepEvent".
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Method<global::Com.EVBEZO.Yarkon.Agent.Events.SystemSleep, global::Com.EVBEZO.Yarkon.Common.YarkonReply> __Method_SendSystemSleepEvent = new grpc::Method<global::Com.EVBEZO.Yarkon.Agent.Events.SystemSleep, global::Com.EVBEZO.Yarkon.Common.YarkonReply>(
        grpc::MethodType.Unary,
        __ServiceName,
        "SendSystemSleepEvent",
        __Marshaller_com_evbezo_yarkon_agent_events_SystemSleep,
        __Marshaller_com_evbezo_yarkon_common_YarkonReply);

    /// <summary>
    /// This is the batch form of the sleep call, path
    /// "/com.evbezo.yarkon.agent.events.YarkonAgentService/SendSystemSleepEventList".
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Method<global::Com.EVBEZO.Yarkon.Agent.Events.SystemSleepList, global::Com.EVBEZO.Yarkon.Common.YarkonReplyList> __Method_SendSystemSleepEventList = new grpc::Method<global::Com.EVBEZO.Yarkon.Agent.Events.SystemSleepList, global::Com.EVBEZO.Yarkon.Common.YarkonReplyList>(
        grpc::MethodType.Unary,
        __ServiceName,
        "SendSystemSleepEventList",
        __Marshaller_com_evbezo_yarkon_agent_events_SystemSleepList,
        __Marshaller_com_evbezo_yarkon_common_YarkonReplyList);

    /// <summary>
    /// The path is
    /// "/com.evbezo.yarkon.agent.events.YarkonAgentService/SendSettingsGeneralDisableSendCrashReportEvent".
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Method<global::Com.EVBEZO.Yarkon.Agent.Events.SettingsGeneralDisableSendCrashReport, global::Com.EVBEZO.Yarkon.Common.YarkonReply> __Method_SendSettingsGeneralDisableSendCrashReportEvent = new grpc::Method<global::Com.EVBEZO.Yarkon.Agent.Events.SettingsGeneralDisableSendCrashReport, global::Com.EVBEZO.Yarkon.Common.YarkonReply>(
        grpc::MethodType.Unary,
        __ServiceName,
        "SendSettingsGeneralDisableSendCrashReportEvent",
        __Marshaller_com_evbezo_yarkon_agent_events_SettingsGeneralDisableSendCrashReport,
        __Marshaller_com_evbezo_yarkon_common_YarkonReply);

    /// <summary>
    /// This is the batch form of the crash-report-off call, path
    /// "/com.evbezo.yarkon.agent.events.YarkonAgentService/SendSettingsGeneralDisableSendCrashReportEventList".
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Method<global::Com.EVBEZO.Yarkon.Agent.Events.SettingsGeneralDisableSendCrashReportList, global::Com.EVBEZO.Yarkon.Common.YarkonReplyList> __Method_SendSettingsGeneralDisableSendCrashReportEventList = new grpc::Method<global::Com.EVBEZO.Yarkon.Agent.Events.SettingsGeneralDisableSendCrashReportList, global::Com.EVBEZO.Yarkon.Common.YarkonReplyList>(
        grpc::MethodType.Unary,
        __ServiceName,
        "SendSettingsGeneralDisableSendCrashReportEventList",
        __Marshaller_com_evbezo_yarkon_agent_events_SettingsGeneralDisableSendCrashReportList,
        __Marshaller_com_evbezo_yarkon_common_YarkonReplyList);

    /// <summary>
    /// The path is
    /// "/com.evbezo.yarkon.agent.events.YarkonAgentService/SendWorkspaceWebAuthSuccessEvent".
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Method<global::Com.EVBEZO.Yarkon.Agent.Events.WorkspaceWebAuthSuccess, global::Com.EVBEZO.Yarkon.Common.YarkonReply> __Method_SendWorkspaceWebAuthSuccessEvent = new grpc::Method<global::Com.EVBEZO.Yarkon.Agent.Events.WorkspaceWebAuthSuccess, global::Com.EVBEZO.Yarkon.Common.YarkonReply>(
        grpc::MethodType.Unary,
        __ServiceName,
        "SendWorkspaceWebAuthSuccessEvent",
        __Marshaller_com_evbezo_yarkon_agent_events_WorkspaceWebAuthSuccess,
        __Marshaller_com_evbezo_yarkon_common_YarkonReply);

    /// <summary>
    /// This is the batch form of the web-auth-success call, path
    /// "/com.evbezo.yarkon.agent.events.YarkonAgentService/SendWorkspaceWebAuthSuccessEventList".
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Method<global::Com.EVBEZO.Yarkon.Agent.Events.WorkspaceWebAuthSuccessList, global::Com.EVBEZO.Yarkon.Common.YarkonReplyList> __Method_SendWorkspaceWebAuthSuccessEventList = new grpc::Method<global::Com.EVBEZO.Yarkon.Agent.Events.WorkspaceWebAuthSuccessList, global::Com.EVBEZO.Yarkon.Common.YarkonReplyList>(
        grpc::MethodType.Unary,
        __ServiceName,
        "SendWorkspaceWebAuthSuccessEventList",
        __Marshaller_com_evbezo_yarkon_agent_events_WorkspaceWebAuthSuccessList,
        __Marshaller_com_evbezo_yarkon_common_YarkonReplyList);

    /// <summary>
    /// The path is "/com.evbezo.yarkon.agent.events.YarkonAgentService/SendSdpLoginEvent".
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Method<global::Com.EVBEZO.Yarkon.Agent.Events.SdpLogin, global::Com.EVBEZO.Yarkon.Common.YarkonReply> __Method_SendSdpLoginEvent = new grpc::Method<global::Com.EVBEZO.Yarkon.Agent.Events.SdpLogin, global::Com.EVBEZO.Yarkon.Common.YarkonReply>(
        grpc::MethodType.Unary,
        __ServiceName,
        "SendSdpLoginEvent",
        __Marshaller_com_evbezo_yarkon_agent_events_SdpLogin,
        __Marshaller_com_evbezo_yarkon_common_YarkonReply);

    /// <summary>
    /// This is the batch form of the login-attempt call, path
    /// "/com.evbezo.yarkon.agent.events.YarkonAgentService/SendSdpLoginEventList".
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Method<global::Com.EVBEZO.Yarkon.Agent.Events.SdpLoginList, global::Com.EVBEZO.Yarkon.Common.YarkonReplyList> __Method_SendSdpLoginEventList = new grpc::Method<global::Com.EVBEZO.Yarkon.Agent.Events.SdpLoginList, global::Com.EVBEZO.Yarkon.Common.YarkonReplyList>(
        grpc::MethodType.Unary,
        __ServiceName,
        "SendSdpLoginEventList",
        __Marshaller_com_evbezo_yarkon_agent_events_SdpLoginList,
        __Marshaller_com_evbezo_yarkon_common_YarkonReplyList);

    /// <summary>
    /// The path is
    /// "/com.evbezo.yarkon.agent.events.YarkonAgentService/SendNetworkDisconnectAppInitiatedEvent".
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Method<global::Com.EVBEZO.Yarkon.Agent.Events.NetworkDisconnectAppInitiated, global::Com.EVBEZO.Yarkon.Common.YarkonReply> __Method_SendNetworkDisconnectAppInitiatedEvent = new grpc::Method<global::Com.EVBEZO.Yarkon.Agent.Events.NetworkDisconnectAppInitiated, global::Com.EVBEZO.Yarkon.Common.YarkonReply>(
        grpc::MethodType.Unary,
        __ServiceName,
        "SendNetworkDisconnectAppInitiatedEvent",
        __Marshaller_com_evbezo_yarkon_agent_events_NetworkDisconnectAppInitiated,
        __Marshaller_com_evbezo_yarkon_common_YarkonReply);

    /// <summary>
    /// This is the batch form of the app-initiated disconnect, path
    /// "/com.evbezo.yarkon.agent.events.YarkonAgentService/SendNetworkDisconnectAppInitiatedEventList".
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Method<global::Com.EVBEZO.Yarkon.Agent.Events.NetworkDisconnectAppInitiatedList, global::Com.EVBEZO.Yarkon.Common.YarkonReplyList> __Method_SendNetworkDisconnectAppInitiatedEventList = new grpc::Method<global::Com.EVBEZO.Yarkon.Agent.Events.NetworkDisconnectAppInitiatedList, global::Com.EVBEZO.Yarkon.Common.YarkonReplyList>(
        grpc::MethodType.Unary,
        __ServiceName,
        "SendNetworkDisconnectAppInitiatedEventList",
        __Marshaller_com_evbezo_yarkon_agent_events_NetworkDisconnectAppInitiatedList,
        __Marshaller_com_evbezo_yarkon_common_YarkonReplyList);

    /// <summary>
    /// The wire name carries an "Error" prefix that the message type VpnConnection does not. Code
    /// looking for a VpnConnection call must use "SendErrorVpnConnectionEvent". The path is
    /// "/com.evbezo.yarkon.agent.events.YarkonAgentService/SendErrorVpnConnectionEvent".
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Method<global::Com.EVBEZO.Yarkon.Agent.Events.VpnConnection, global::Com.EVBEZO.Yarkon.Common.YarkonReply> __Method_SendErrorVpnConnectionEvent = new grpc::Method<global::Com.EVBEZO.Yarkon.Agent.Events.VpnConnection, global::Com.EVBEZO.Yarkon.Common.YarkonReply>(
        grpc::MethodType.Unary,
        __ServiceName,
        "SendErrorVpnConnectionEvent",
        __Marshaller_com_evbezo_yarkon_agent_events_VpnConnection,
        __Marshaller_com_evbezo_yarkon_common_YarkonReply);

    /// <summary>
    /// This is the batch form of the VpnConnection call. It keeps the "Error" prefix, giving the
    /// path "/com.evbezo.yarkon.agent.events.YarkonAgentService/SendErrorVpnConnectionEventList",
    /// and takes VpnConnectionList.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Method<global::Com.EVBEZO.Yarkon.Agent.Events.VpnConnectionList, global::Com.EVBEZO.Yarkon.Common.YarkonReplyList> __Method_SendErrorVpnConnectionEventList = new grpc::Method<global::Com.EVBEZO.Yarkon.Agent.Events.VpnConnectionList, global::Com.EVBEZO.Yarkon.Common.YarkonReplyList>(
        grpc::MethodType.Unary,
        __ServiceName,
        "SendErrorVpnConnectionEventList",
        __Marshaller_com_evbezo_yarkon_agent_events_VpnConnectionList,
        __Marshaller_com_evbezo_yarkon_common_YarkonReplyList);

    /// <summary>
    /// This takes AuthorizationErrors but is named "SendErrorAuthorizationEvent": "Error" comes
    /// right after "Send", and the type's trailing "Errors" is dropped. The path is
    /// "/com.evbezo.yarkon.agent.events.YarkonAgentService/SendErrorAuthorizationEvent", and the
    /// reply is the shared YarkonReply.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Method<global::Com.EVBEZO.Yarkon.Agent.Events.AuthorizationErrors, global::Com.EVBEZO.Yarkon.Common.YarkonReply> __Method_SendErrorAuthorizationEvent = new grpc::Method<global::Com.EVBEZO.Yarkon.Agent.Events.AuthorizationErrors, global::Com.EVBEZO.Yarkon.Common.YarkonReply>(
        grpc::MethodType.Unary,
        __ServiceName,
        "SendErrorAuthorizationEvent",
        __Marshaller_com_evbezo_yarkon_agent_events_AuthorizationErrors,
        __Marshaller_com_evbezo_yarkon_common_YarkonReply);

    /// <summary>
    /// This is the batch form of the authorization call, path
    /// "/com.evbezo.yarkon.agent.events.YarkonAgentService/SendErrorAuthorizationEventList". It
    /// takes AuthorizationErrorsList and answers with YarkonReplyList.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Method<global::Com.EVBEZO.Yarkon.Agent.Events.AuthorizationErrorsList, global::Com.EVBEZO.Yarkon.Common.YarkonReplyList> __Method_SendErrorAuthorizationEventList = new grpc::Method<global::Com.EVBEZO.Yarkon.Agent.Events.AuthorizationErrorsList, global::Com.EVBEZO.Yarkon.Common.YarkonReplyList>(
        grpc::MethodType.Unary,
        __ServiceName,
        "SendErrorAuthorizationEventList",
        __Marshaller_com_evbezo_yarkon_agent_events_AuthorizationErrorsList,
        __Marshaller_com_evbezo_yarkon_common_YarkonReplyList);

    /// <summary>
    /// The path is
    /// "/com.evbezo.yarkon.agent.events.YarkonAgentService/SendTrafficMalwareProtectionInfectedPayloadEvent".
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Method<global::Com.EVBEZO.Yarkon.Agent.Events.TrafficMalwareProtectionInfectedPayload, global::Com.EVBEZO.Yarkon.Common.YarkonReply> __Method_SendTrafficMalwareProtectionInfectedPayloadEvent = new grpc::Method<global::Com.EVBEZO.Yarkon.Agent.Events.TrafficMalwareProtectionInfectedPayload, global::Com.EVBEZO.Yarkon.Common.YarkonReply>(
        grpc::MethodType.Unary,
        __ServiceName,
        "SendTrafficMalwareProtectionInfectedPayloadEvent",
        __Marshaller_com_evbezo_yarkon_agent_events_TrafficMalwareProtectionInfectedPayload,
        __Marshaller_com_evbezo_yarkon_common_YarkonReply);

    /// <summary>
    /// This is the batch form of the infected-payload call, path
    /// "/com.evbezo.yarkon.agent.events.YarkonAgentService/SendTrafficMalwareProtectionInfectedPayloadEventList".
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Method<global::Com.EVBEZO.Yarkon.Agent.Events.TrafficMalwareProtectionInfectedPayloadList, global::Com.EVBEZO.Yarkon.Common.YarkonReplyList> __Method_SendTrafficMalwareProtectionInfectedPayloadEventList = new grpc::Method<global::Com.EVBEZO.Yarkon.Agent.Events.TrafficMalwareProtectionInfectedPayloadList, global::Com.EVBEZO.Yarkon.Common.YarkonReplyList>(
        grpc::MethodType.Unary,
        __ServiceName,
        "SendTrafficMalwareProtectionInfectedPayloadEventList",
        __Marshaller_com_evbezo_yarkon_agent_events_TrafficMalwareProtectionInfectedPayloadList,
        __Marshaller_com_evbezo_yarkon_common_YarkonReplyList);

    /// <summary>
    /// The path is
    /// "/com.evbezo.yarkon.agent.events.YarkonAgentService/SendTrafficMalwareProtectionScanSkippedEvent".
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Method<global::Com.EVBEZO.Yarkon.Agent.Events.TrafficMalwareProtectionScanSkipped, global::Com.EVBEZO.Yarkon.Common.YarkonReply> __Method_SendTrafficMalwareProtectionScanSkippedEvent = new grpc::Method<global::Com.EVBEZO.Yarkon.Agent.Events.TrafficMalwareProtectionScanSkipped, global::Com.EVBEZO.Yarkon.Common.YarkonReply>(
        grpc::MethodType.Unary,
        __ServiceName,
        "SendTrafficMalwareProtectionScanSkippedEvent",
        __Marshaller_com_evbezo_yarkon_agent_events_TrafficMalwareProtectionScanSkipped,
        __Marshaller_com_evbezo_yarkon_common_YarkonReply);

    /// <summary>
    /// This is the batch form of the scan-skipped call, path
    /// "/com.evbezo.yarkon.agent.events.YarkonAgentService/SendTrafficMalwareProtectionScanSkippedEventList".
    /// It is the last List call in the file; every Method below takes a single message and returns
    /// YarkonReply.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Method<global::Com.EVBEZO.Yarkon.Agent.Events.TrafficMalwareProtectionScanSkippedList, global::Com.EVBEZO.Yarkon.Common.YarkonReplyList> __Method_SendTrafficMalwareProtectionScanSkippedEventList = new grpc::Method<global::Com.EVBEZO.Yarkon.Agent.Events.TrafficMalwareProtectionScanSkippedList, global::Com.EVBEZO.Yarkon.Common.YarkonReplyList>(
        grpc::MethodType.Unary,
        __ServiceName,
        "SendTrafficMalwareProtectionScanSkippedEventList",
        __Marshaller_com_evbezo_yarkon_agent_events_TrafficMalwareProtectionScanSkippedList,
        __Marshaller_com_evbezo_yarkon_common_YarkonReplyList);

    /// <summary>
    /// Only the single-event form exists. The path is
    /// "/com.evbezo.yarkon.agent.events.YarkonAgentService/SendSwgMalwareProtectionUpdateSucceedEvent".
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Method<global::Com.EVBEZO.Yarkon.Agent.Events.SwgMalwareProtectionUpdateSucceed, global::Com.EVBEZO.Yarkon.Common.YarkonReply> __Method_SendSwgMalwareProtectionUpdateSucceedEvent = new grpc::Method<global::Com.EVBEZO.Yarkon.Agent.Events.SwgMalwareProtectionUpdateSucceed, global::Com.EVBEZO.Yarkon.Common.YarkonReply>(
        grpc::MethodType.Unary,
        __ServiceName,
        "SendSwgMalwareProtectionUpdateSucceedEvent",
        __Marshaller_com_evbezo_yarkon_agent_events_SwgMalwareProtectionUpdateSucceed,
        __Marshaller_com_evbezo_yarkon_common_YarkonReply);

    /// <summary>
    /// This is single-form only, as there is no UpdateFailed List type. The path is
    /// "/com.evbezo.yarkon.agent.events.YarkonAgentService/SendSwgMalwareProtectionUpdateFailedEvent".
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Method<global::Com.EVBEZO.Yarkon.Agent.Events.SwgMalwareProtectionUpdateFailed, global::Com.EVBEZO.Yarkon.Common.YarkonReply> __Method_SendSwgMalwareProtectionUpdateFailedEvent = new grpc::Method<global::Com.EVBEZO.Yarkon.Agent.Events.SwgMalwareProtectionUpdateFailed, global::Com.EVBEZO.Yarkon.Common.YarkonReply>(
        grpc::MethodType.Unary,
        __ServiceName,
        "SendSwgMalwareProtectionUpdateFailedEvent",
        __Marshaller_com_evbezo_yarkon_agent_events_SwgMalwareProtectionUpdateFailed,
        __Marshaller_com_evbezo_yarkon_common_YarkonReply);

    /// <summary>
    /// Single-event only. The path is
    /// "/com.evbezo.yarkon.agent.events.YarkonAgentService/SendAwakeRecoveryFailedEvent".
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Method<global::Com.EVBEZO.Yarkon.Agent.Events.AwakeRecoveryFailed, global::Com.EVBEZO.Yarkon.Common.YarkonReply> __Method_SendAwakeRecoveryFailedEvent = new grpc::Method<global::Com.EVBEZO.Yarkon.Agent.Events.AwakeRecoveryFailed, global::Com.EVBEZO.Yarkon.Common.YarkonReply>(
        grpc::MethodType.Unary,
        __ServiceName,
        "SendAwakeRecoveryFailedEvent",
        __Marshaller_com_evbezo_yarkon_agent_events_AwakeRecoveryFailed,
        __Marshaller_com_evbezo_yarkon_common_YarkonReply);

    /// <summary>
    /// This is single-form only. The path is
    /// "/com.evbezo.yarkon.agent.events.YarkonAgentService/SendNetworkDisconnectKeepAliveFailedEvent",
    /// separate from the user- and app-initiated disconnect calls.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Method<global::Com.EVBEZO.Yarkon.Agent.Events.NetworkDisconnectKeepAliveFailed, global::Com.EVBEZO.Yarkon.Common.YarkonReply> __Method_SendNetworkDisconnectKeepAliveFailedEvent = new grpc::Method<global::Com.EVBEZO.Yarkon.Agent.Events.NetworkDisconnectKeepAliveFailed, global::Com.EVBEZO.Yarkon.Common.YarkonReply>(
        grpc::MethodType.Unary,
        __ServiceName,
        "SendNetworkDisconnectKeepAliveFailedEvent",
        __Marshaller_com_evbezo_yarkon_agent_events_NetworkDisconnectKeepAliveFailed,
        __Marshaller_com_evbezo_yarkon_common_YarkonReply);

    /// <summary>
    /// Single-event only. The path is
    /// "/com.evbezo.yarkon.agent.events.YarkonAgentService/SendNetworkVpnProbeFailedEvent".
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Method<global::Com.EVBEZO.Yarkon.Agent.Events.NetworkVpnProbeFailed, global::Com.EVBEZO.Yarkon.Common.YarkonReply> __Method_SendNetworkVpnProbeFailedEvent = new grpc::Method<global::Com.EVBEZO.Yarkon.Agent.Events.NetworkVpnProbeFailed, global::Com.EVBEZO.Yarkon.Common.YarkonReply>(
        grpc::MethodType.Unary,
        __ServiceName,
        "SendNetworkVpnProbeFailedEvent",
        __Marshaller_com_evbezo_yarkon_agent_events_NetworkVpnProbeFailed,
        __Marshaller_com_evbezo_yarkon_common_YarkonReply);

    /// <summary>
    /// Single-event only. The path is
    /// "/com.evbezo.yarkon.agent.events.YarkonAgentService/SendNetworkVpnReconnectEvent".
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Method<global::Com.EVBEZO.Yarkon.Agent.Events.NetworkVpnReconnect, global::Com.EVBEZO.Yarkon.Common.YarkonReply> __Method_SendNetworkVpnReconnectEvent = new grpc::Method<global::Com.EVBEZO.Yarkon.Agent.Events.NetworkVpnReconnect, global::Com.EVBEZO.Yarkon.Common.YarkonReply>(
        grpc::MethodType.Unary,
        __ServiceName,
        "SendNetworkVpnReconnectEvent",
        __Marshaller_com_evbezo_yarkon_agent_events_NetworkVpnReconnect,
        __Marshaller_com_evbezo_yarkon_common_YarkonReply);

    /// <summary>
    /// This is single-form only. The path is
    /// "/com.evbezo.yarkon.agent.events.YarkonAgentService/SendNetworkVpnReconnectAttemptsFailedEvent",
    /// and it takes the outcome type declared right after NetworkVpnReconnect.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Method<global::Com.EVBEZO.Yarkon.Agent.Events.NetworkVpnReconnectAttemptsFailed, global::Com.EVBEZO.Yarkon.Common.YarkonReply> __Method_SendNetworkVpnReconnectAttemptsFailedEvent = new grpc::Method<global::Com.EVBEZO.Yarkon.Agent.Events.NetworkVpnReconnectAttemptsFailed, global::Com.EVBEZO.Yarkon.Common.YarkonReply>(
        grpc::MethodType.Unary,
        __ServiceName,
        "SendNetworkVpnReconnectAttemptsFailedEvent",
        __Marshaller_com_evbezo_yarkon_agent_events_NetworkVpnReconnectAttemptsFailed,
        __Marshaller_com_evbezo_yarkon_common_YarkonReply);

    /// <summary>
    /// Single-event only. The path is
    /// "/com.evbezo.yarkon.agent.events.YarkonAgentService/SendSwgStartFailedEvent".
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Method<global::Com.EVBEZO.Yarkon.Agent.Events.SwgStartFailed, global::Com.EVBEZO.Yarkon.Common.YarkonReply> __Method_SendSwgStartFailedEvent = new grpc::Method<global::Com.EVBEZO.Yarkon.Agent.Events.SwgStartFailed, global::Com.EVBEZO.Yarkon.Common.YarkonReply>(
        grpc::MethodType.Unary,
        __ServiceName,
        "SendSwgStartFailedEvent",
        __Marshaller_com_evbezo_yarkon_agent_events_SwgStartFailed,
        __Marshaller_com_evbezo_yarkon_common_YarkonReply);

    /// <summary>
    /// Single-event only. The path is
    /// "/com.evbezo.yarkon.agent.events.YarkonAgentService/SendAwakeConnectCompletionTimeEvent".
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Method<global::Com.EVBEZO.Yarkon.Agent.Events.AwakeConnectCompletionTime, global::Com.EVBEZO.Yarkon.Common.YarkonReply> __Method_SendAwakeConnectCompletionTimeEvent = new grpc::Method<global::Com.EVBEZO.Yarkon.Agent.Events.AwakeConnectCompletionTime, global::Com.EVBEZO.Yarkon.Common.YarkonReply>(
        grpc::MethodType.Unary,
        __ServiceName,
        "SendAwakeConnectCompletionTimeEvent",
        __Marshaller_com_evbezo_yarkon_agent_events_AwakeConnectCompletionTime,
        __Marshaller_com_evbezo_yarkon_common_YarkonReply);

    /// <summary>
    /// Single-event only. The path is
    /// "/com.evbezo.yarkon.agent.events.YarkonAgentService/SendAwakeDisconnectOnAwakeEvent".
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Method<global::Com.EVBEZO.Yarkon.Agent.Events.AwakeDisconnectOnAwake, global::Com.EVBEZO.Yarkon.Common.YarkonReply> __Method_SendAwakeDisconnectOnAwakeEvent = new grpc::Method<global::Com.EVBEZO.Yarkon.Agent.Events.AwakeDisconnectOnAwake, global::Com.EVBEZO.Yarkon.Common.YarkonReply>(
        grpc::MethodType.Unary,
        __ServiceName,
        "SendAwakeDisconnectOnAwakeEvent",
        __Marshaller_com_evbezo_yarkon_agent_events_AwakeDisconnectOnAwake,
        __Marshaller_com_evbezo_yarkon_common_YarkonReply);

    /// <summary>
    /// The wire name "SendBIGeneralEvent" writes "BI" in capitals where the type has "Bi". It also
    /// adds no second "Event", because the type already ends in Event. The path is
    /// "/com.evbezo.yarkon.agent.events.YarkonAgentService/SendBIGeneralEvent", and it is
    /// single-form only.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Method<global::Com.EVBEZO.Yarkon.Agent.Events.BiGeneralEvent, global::Com.EVBEZO.Yarkon.Common.YarkonReply> __Method_SendBIGeneralEvent = new grpc::Method<global::Com.EVBEZO.Yarkon.Agent.Events.BiGeneralEvent, global::Com.EVBEZO.Yarkon.Common.YarkonReply>(
        grpc::MethodType.Unary,
        __ServiceName,
        "SendBIGeneralEvent",
        __Marshaller_com_evbezo_yarkon_agent_events_BiGeneralEvent,
        __Marshaller_com_evbezo_yarkon_common_YarkonReply);

    /// <summary>
    /// Same capital "BI" in the wire name, against the type name BiGeneralErrorEvent. The path is
    /// "/com.evbezo.yarkon.agent.events.YarkonAgentService/SendBIGeneralErrorEvent". Only the
    /// single-event form exists.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Method<global::Com.EVBEZO.Yarkon.Agent.Events.BiGeneralErrorEvent, global::Com.EVBEZO.Yarkon.Common.YarkonReply> __Method_SendBIGeneralErrorEvent = new grpc::Method<global::Com.EVBEZO.Yarkon.Agent.Events.BiGeneralErrorEvent, global::Com.EVBEZO.Yarkon.Common.YarkonReply>(
        grpc::MethodType.Unary,
        __ServiceName,
        "SendBIGeneralErrorEvent",
        __Marshaller_com_evbezo_yarkon_agent_events_BiGeneralErrorEvent,
        __Marshaller_com_evbezo_yarkon_common_YarkonReply);

    /// <summary>
    /// Here the wire name is "Send" plus the type name with no extra "Event", because the type
    /// SecurityEvent already ends in Event. The path is
    /// "/com.evbezo.yarkon.agent.events.YarkonAgentService/SendSecurityEvent". Only the
    /// single-event form exists.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Method<global::Com.EVBEZO.Yarkon.Agent.Events.SecurityEvent, global::Com.EVBEZO.Yarkon.Common.YarkonReply> __Method_SendSecurityEvent = new grpc::Method<global::Com.EVBEZO.Yarkon.Agent.Events.SecurityEvent, global::Com.EVBEZO.Yarkon.Common.YarkonReply>(
        grpc::MethodType.Unary,
        __ServiceName,
        "SendSecurityEvent",
        __Marshaller_com_evbezo_yarkon_agent_events_SecurityEvent,
        __Marshaller_com_evbezo_yarkon_common_YarkonReply);

    /// <summary>
    /// The anti-tampering report is a later call than the ones agents_rpc.proto lists: its wire name
    /// follows the "Send" + type name pattern of SendSecurityEvent, and it answers with the common
    /// YarkonReply.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Com.EVBEZO.Yarkon.Agent.Events.Security.Events.AgentSecurityEvent> __Marshaller_com_evbezo_yarkon_agent_events_security_events_AgentSecurityEvent = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Com.EVBEZO.Yarkon.Agent.Events.Security.Events.AgentSecurityEvent.Parser));

    /// <summary>
    /// The request type lives in the nested namespace
    /// Com.EVBEZO.Yarkon.Agent.Events.Security.Events, yet the call uses the same __ServiceName.
    /// Its path is "/com.evbezo.yarkon.agent.events.YarkonAgentService/SendAgentSecurityEvent". Its
    /// marshaller sits just above rather than in the main block, which still works because it is
    /// declared before this field. This call is distinct from SendSecurityEvent, which takes the
    /// other SecurityEvent type.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Method<global::Com.EVBEZO.Yarkon.Agent.Events.Security.Events.AgentSecurityEvent, global::Com.EVBEZO.Yarkon.Common.YarkonReply> __Method_SendAgentSecurityEvent = new grpc::Method<global::Com.EVBEZO.Yarkon.Agent.Events.Security.Events.AgentSecurityEvent, global::Com.EVBEZO.Yarkon.Common.YarkonReply>(
        grpc::MethodType.Unary,
        __ServiceName,
        "SendAgentSecurityEvent",
        __Marshaller_com_evbezo_yarkon_agent_events_security_events_AgentSecurityEvent,
        __Marshaller_com_evbezo_yarkon_common_YarkonReply);
  }
}
#endregion
