#pragma warning disable 0414, 1591, 8981, 0612
#region Designer generated code

using grpc = global::Grpc.Core;

namespace Com.EVBEZO.Yarkon.Agent.Events {
  /// <summary>
  /// The rest of the generated service class: the serialization helpers every marshaller in
  /// YarkonAgentService.cs names, the service descriptor, and the client. The client holds the calls
  /// the agent makes, in the two blocking forms its callers use.
  /// </summary>
  public static partial class YarkonAgentService
  {
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static void __Helper_SerializeMessage(global::Google.Protobuf.IMessage message, grpc::SerializationContext context)
    {
      #if !GRPC_DISABLE_PROTOBUF_BUFFER_SERIALIZATION
      if (message is global::Google.Protobuf.IBufferMessage)
      {
        context.SetPayloadLength(message.CalculateSize());
        global::Google.Protobuf.MessageExtensions.WriteTo(message, context.GetBufferWriter());
        context.Complete();
        return;
      }
      #endif
      context.Complete(global::Google.Protobuf.MessageExtensions.ToByteArray(message));
    }

    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static class __Helper_MessageCache<T>
    {
      public static readonly bool IsBufferMessage = global::System.Reflection.IntrospectionExtensions.GetTypeInfo(typeof(global::Google.Protobuf.IBufferMessage)).IsAssignableFrom(typeof(T));
    }

    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static T __Helper_DeserializeMessage<T>(grpc::DeserializationContext context, global::Google.Protobuf.MessageParser<T> parser) where T : global::Google.Protobuf.IMessage<T>
    {
      #if !GRPC_DISABLE_PROTOBUF_BUFFER_SERIALIZATION
      if (__Helper_MessageCache<T>.IsBufferMessage)
      {
        return parser.ParseFrom(context.PayloadAsReadOnlySequence());
      }
      #endif
      return parser.ParseFrom(context.PayloadAsNewBuffer());
    }

    /// <summary>Service descriptor</summary>
    public static global::Google.Protobuf.Reflection.ServiceDescriptor Descriptor
    {
      get { return global::Com.EVBEZO.Yarkon.Agent.Events.AgentsRpcReflection.Descriptor.Services[0]; }
    }

    /// <summary>Client for YarkonAgentService</summary>
    public partial class YarkonAgentServiceClient : grpc::ClientBase<YarkonAgentServiceClient>
    {
      /// <summary>Creates a new client for YarkonAgentService</summary>
      /// <param name="channel">The channel to use to make remote calls.</param>
      [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
      public YarkonAgentServiceClient(grpc::ChannelBase channel) : base(channel)
      {
      }
      /// <summary>Creates a new client for YarkonAgentService that uses a custom <c>CallInvoker</c>.</summary>
      /// <param name="callInvoker">The callInvoker to use to make remote calls.</param>
      [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
      public YarkonAgentServiceClient(grpc::CallInvoker callInvoker) : base(callInvoker)
      {
      }
      /// <summary>Protected constructor to allow creation of configured clients.</summary>
      /// <param name="configuration">The client configuration.</param>
      [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
      protected YarkonAgentServiceClient(ClientBaseConfiguration configuration) : base(configuration)
      {
      }

      [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
      public virtual global::Com.EVBEZO.Yarkon.Common.YarkonReply SendSupportSupportRunTroubleshootingCompletedEvent(global::Com.EVBEZO.Yarkon.Agent.Events.SupportSupportRunTroubleshootingCompleted request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
      {
        return SendSupportSupportRunTroubleshootingCompletedEvent(request, new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
      public virtual global::Com.EVBEZO.Yarkon.Common.YarkonReply SendSupportSupportRunTroubleshootingCompletedEvent(global::Com.EVBEZO.Yarkon.Agent.Events.SupportSupportRunTroubleshootingCompleted request, grpc::CallOptions options)
      {
        return CallInvoker.BlockingUnaryCall(__Method_SendSupportSupportRunTroubleshootingCompletedEvent, null, options, request);
      }
      [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
      public virtual global::Com.EVBEZO.Yarkon.Common.YarkonReply SendNetworkConnectAppInitiatedEvent(global::Com.EVBEZO.Yarkon.Agent.Events.NetworkConnectAppInitiated request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
      {
        return SendNetworkConnectAppInitiatedEvent(request, new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
      public virtual global::Com.EVBEZO.Yarkon.Common.YarkonReply SendNetworkConnectAppInitiatedEvent(global::Com.EVBEZO.Yarkon.Agent.Events.NetworkConnectAppInitiated request, grpc::CallOptions options)
      {
        return CallInvoker.BlockingUnaryCall(__Method_SendNetworkConnectAppInitiatedEvent, null, options, request);
      }
      [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
      public virtual global::Com.EVBEZO.Yarkon.Common.YarkonReply SendSettingsNetworkEnableAlwaysOnEvent(global::Com.EVBEZO.Yarkon.Agent.Events.SettingsNetworkEnableAlwaysOn request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
      {
        return SendSettingsNetworkEnableAlwaysOnEvent(request, new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
      public virtual global::Com.EVBEZO.Yarkon.Common.YarkonReply SendSettingsNetworkEnableAlwaysOnEvent(global::Com.EVBEZO.Yarkon.Agent.Events.SettingsNetworkEnableAlwaysOn request, grpc::CallOptions options)
      {
        return CallInvoker.BlockingUnaryCall(__Method_SendSettingsNetworkEnableAlwaysOnEvent, null, options, request);
      }
      [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
      public virtual global::Com.EVBEZO.Yarkon.Common.YarkonReply SendSettingsNetworkDisableTrustedNetworksEvent(global::Com.EVBEZO.Yarkon.Agent.Events.SettingsNetworkDisableTrustedNetworks request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
      {
        return SendSettingsNetworkDisableTrustedNetworksEvent(request, new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
      public virtual global::Com.EVBEZO.Yarkon.Common.YarkonReply SendSettingsNetworkDisableTrustedNetworksEvent(global::Com.EVBEZO.Yarkon.Agent.Events.SettingsNetworkDisableTrustedNetworks request, grpc::CallOptions options)
      {
        return CallInvoker.BlockingUnaryCall(__Method_SendSettingsNetworkDisableTrustedNetworksEvent, null, options, request);
      }
      [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
      public virtual global::Com.EVBEZO.Yarkon.Common.YarkonReply SendSettingsNetworkEnableTrustedNetworksEvent(global::Com.EVBEZO.Yarkon.Agent.Events.SettingsNetworkEnableTrustedNetworks request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
      {
        return SendSettingsNetworkEnableTrustedNetworksEvent(request, new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
      public virtual global::Com.EVBEZO.Yarkon.Common.YarkonReply SendSettingsNetworkEnableTrustedNetworksEvent(global::Com.EVBEZO.Yarkon.Agent.Events.SettingsNetworkEnableTrustedNetworks request, grpc::CallOptions options)
      {
        return CallInvoker.BlockingUnaryCall(__Method_SendSettingsNetworkEnableTrustedNetworksEvent, null, options, request);
      }
      [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
      public virtual global::Com.EVBEZO.Yarkon.Common.YarkonReply SendSettingsGeneralDisableNotificationsEvent(global::Com.EVBEZO.Yarkon.Agent.Events.SettingsGeneralDisableNotifications request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
      {
        return SendSettingsGeneralDisableNotificationsEvent(request, new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
      public virtual global::Com.EVBEZO.Yarkon.Common.YarkonReply SendSettingsGeneralDisableNotificationsEvent(global::Com.EVBEZO.Yarkon.Agent.Events.SettingsGeneralDisableNotifications request, grpc::CallOptions options)
      {
        return CallInvoker.BlockingUnaryCall(__Method_SendSettingsGeneralDisableNotificationsEvent, null, options, request);
      }
      [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
      public virtual global::Com.EVBEZO.Yarkon.Common.YarkonReply SendSupportChatStartEvent(global::Com.EVBEZO.Yarkon.Agent.Events.SupportChatStart request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
      {
        return SendSupportChatStartEvent(request, new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
      public virtual global::Com.EVBEZO.Yarkon.Common.YarkonReply SendSupportChatStartEvent(global::Com.EVBEZO.Yarkon.Agent.Events.SupportChatStart request, grpc::CallOptions options)
      {
        return CallInvoker.BlockingUnaryCall(__Method_SendSupportChatStartEvent, null, options, request);
      }
      [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
      public virtual global::Com.EVBEZO.Yarkon.Common.YarkonReply SendNetworkPingEvent(global::Com.EVBEZO.Yarkon.Agent.Events.NetworkPing request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
      {
        return SendNetworkPingEvent(request, new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
      public virtual global::Com.EVBEZO.Yarkon.Common.YarkonReply SendNetworkPingEvent(global::Com.EVBEZO.Yarkon.Agent.Events.NetworkPing request, grpc::CallOptions options)
      {
        return CallInvoker.BlockingUnaryCall(__Method_SendNetworkPingEvent, null, options, request);
      }
      [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
      public virtual global::Com.EVBEZO.Yarkon.Common.YarkonReply SendSettingsGeneralCheckForUpdatesEvent(global::Com.EVBEZO.Yarkon.Agent.Events.SettingsGeneralCheckForUpdates request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
      {
        return SendSettingsGeneralCheckForUpdatesEvent(request, new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
      public virtual global::Com.EVBEZO.Yarkon.Common.YarkonReply SendSettingsGeneralCheckForUpdatesEvent(global::Com.EVBEZO.Yarkon.Agent.Events.SettingsGeneralCheckForUpdates request, grpc::CallOptions options)
      {
        return CallInvoker.BlockingUnaryCall(__Method_SendSettingsGeneralCheckForUpdatesEvent, null, options, request);
      }
      [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
      public virtual global::Com.EVBEZO.Yarkon.Common.YarkonReply SendSettingsNetworkDisableWifiSecurityEvent(global::Com.EVBEZO.Yarkon.Agent.Events.SettingsNetworkDisableWifiSecurity request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
      {
        return SendSettingsNetworkDisableWifiSecurityEvent(request, new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
      public virtual global::Com.EVBEZO.Yarkon.Common.YarkonReply SendSettingsNetworkDisableWifiSecurityEvent(global::Com.EVBEZO.Yarkon.Agent.Events.SettingsNetworkDisableWifiSecurity request, grpc::CallOptions options)
      {
        return CallInvoker.BlockingUnaryCall(__Method_SendSettingsNetworkDisableWifiSecurityEvent, null, options, request);
      }
      [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
      public virtual global::Com.EVBEZO.Yarkon.Common.YarkonReply SendDeviceRegisterSuccessEvent(global::Com.EVBEZO.Yarkon.Agent.Events.DeviceRegisterSuccess request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
      {
        return SendDeviceRegisterSuccessEvent(request, new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
      public virtual global::Com.EVBEZO.Yarkon.Common.YarkonReply SendDeviceRegisterSuccessEvent(global::Com.EVBEZO.Yarkon.Agent.Events.DeviceRegisterSuccess request, grpc::CallOptions options)
      {
        return CallInvoker.BlockingUnaryCall(__Method_SendDeviceRegisterSuccessEvent, null, options, request);
      }
      [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
      public virtual global::Com.EVBEZO.Yarkon.Common.YarkonReply SendDeviceRegisterFailedEvent(global::Com.EVBEZO.Yarkon.Agent.Events.DeviceRegisterFailed request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
      {
        return SendDeviceRegisterFailedEvent(request, new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
      public virtual global::Com.EVBEZO.Yarkon.Common.YarkonReply SendDeviceRegisterFailedEvent(global::Com.EVBEZO.Yarkon.Agent.Events.DeviceRegisterFailed request, grpc::CallOptions options)
      {
        return CallInvoker.BlockingUnaryCall(__Method_SendDeviceRegisterFailedEvent, null, options, request);
      }
      [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
      public virtual global::Com.EVBEZO.Yarkon.Common.YarkonReply SendTrafficSwgUrlBlockEvent(global::Com.EVBEZO.Yarkon.Agent.Events.TrafficSwgUrlBlock request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
      {
        return SendTrafficSwgUrlBlockEvent(request, new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
      public virtual global::Com.EVBEZO.Yarkon.Common.YarkonReply SendTrafficSwgUrlBlockEvent(global::Com.EVBEZO.Yarkon.Agent.Events.TrafficSwgUrlBlock request, grpc::CallOptions options)
      {
        return CallInvoker.BlockingUnaryCall(__Method_SendTrafficSwgUrlBlockEvent, null, options, request);
      }
      [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
      public virtual global::Com.EVBEZO.Yarkon.Common.YarkonReply SendSupportSupportRunTroubleshootingFailedEvent(global::Com.EVBEZO.Yarkon.Agent.Events.SupportSupportRunTroubleshootingFailed request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
      {
        return SendSupportSupportRunTroubleshootingFailedEvent(request, new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
      public virtual global::Com.EVBEZO.Yarkon.Common.YarkonReply SendSupportSupportRunTroubleshootingFailedEvent(global::Com.EVBEZO.Yarkon.Agent.Events.SupportSupportRunTroubleshootingFailed request, grpc::CallOptions options)
      {
        return CallInvoker.BlockingUnaryCall(__Method_SendSupportSupportRunTroubleshootingFailedEvent, null, options, request);
      }
      [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
      public virtual global::Com.EVBEZO.Yarkon.Common.YarkonReply SendDeviceDpcFailedEvent(global::Com.EVBEZO.Yarkon.Agent.Events.DeviceDpcFailed request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
      {
        return SendDeviceDpcFailedEvent(request, new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
      public virtual global::Com.EVBEZO.Yarkon.Common.YarkonReply SendDeviceDpcFailedEvent(global::Com.EVBEZO.Yarkon.Agent.Events.DeviceDpcFailed request, grpc::CallOptions options)
      {
        return CallInvoker.BlockingUnaryCall(__Method_SendDeviceDpcFailedEvent, null, options, request);
      }
      [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
      public virtual global::Com.EVBEZO.Yarkon.Common.YarkonReply SendSettingsNetworkTrustedNetworkRemovedEvent(global::Com.EVBEZO.Yarkon.Agent.Events.SettingsNetworkTrustedNetworkRemoved request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
      {
        return SendSettingsNetworkTrustedNetworkRemovedEvent(request, new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
      public virtual global::Com.EVBEZO.Yarkon.Common.YarkonReply SendSettingsNetworkTrustedNetworkRemovedEvent(global::Com.EVBEZO.Yarkon.Agent.Events.SettingsNetworkTrustedNetworkRemoved request, grpc::CallOptions options)
      {
        return CallInvoker.BlockingUnaryCall(__Method_SendSettingsNetworkTrustedNetworkRemovedEvent, null, options, request);
      }
      [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
      public virtual global::Com.EVBEZO.Yarkon.Common.YarkonReply SendSystemAwakeEvent(global::Com.EVBEZO.Yarkon.Agent.Events.SystemAwake request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
      {
        return SendSystemAwakeEvent(request, new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
      public virtual global::Com.EVBEZO.Yarkon.Common.YarkonReply SendSystemAwakeEvent(global::Com.EVBEZO.Yarkon.Agent.Events.SystemAwake request, grpc::CallOptions options)
      {
        return CallInvoker.BlockingUnaryCall(__Method_SendSystemAwakeEvent, null, options, request);
      }
      [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
      public virtual global::Com.EVBEZO.Yarkon.Common.YarkonReply SendSettingsNetworkEnableWifiSecurityEvent(global::Com.EVBEZO.Yarkon.Agent.Events.SettingsNetworkEnableWifiSecurity request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
      {
        return SendSettingsNetworkEnableWifiSecurityEvent(request, new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
      public virtual global::Com.EVBEZO.Yarkon.Common.YarkonReply SendSettingsNetworkEnableWifiSecurityEvent(global::Com.EVBEZO.Yarkon.Agent.Events.SettingsNetworkEnableWifiSecurity request, grpc::CallOptions options)
      {
        return CallInvoker.BlockingUnaryCall(__Method_SendSettingsNetworkEnableWifiSecurityEvent, null, options, request);
      }
      [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
      public virtual global::Com.EVBEZO.Yarkon.Common.YarkonReply SendSdpLoginFailedEvent(global::Com.EVBEZO.Yarkon.Agent.Events.SdpLoginFailed request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
      {
        return SendSdpLoginFailedEvent(request, new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
      public virtual global::Com.EVBEZO.Yarkon.Common.YarkonReply SendSdpLoginFailedEvent(global::Com.EVBEZO.Yarkon.Agent.Events.SdpLoginFailed request, grpc::CallOptions options)
      {
        return CallInvoker.BlockingUnaryCall(__Method_SendSdpLoginFailedEvent, null, options, request);
      }
      [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
      public virtual global::Com.EVBEZO.Yarkon.Common.YarkonReply SendSettingsProtocolsVpnChangedEvent(global::Com.EVBEZO.Yarkon.Agent.Events.SettingsProtocolsVpnChanged request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
      {
        return SendSettingsProtocolsVpnChangedEvent(request, new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
      public virtual global::Com.EVBEZO.Yarkon.Common.YarkonReply SendSettingsProtocolsVpnChangedEvent(global::Com.EVBEZO.Yarkon.Agent.Events.SettingsProtocolsVpnChanged request, grpc::CallOptions options)
      {
        return CallInvoker.BlockingUnaryCall(__Method_SendSettingsProtocolsVpnChangedEvent, null, options, request);
      }
      [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
      public virtual global::Com.EVBEZO.Yarkon.Common.YarkonReply SendNetworkDisconnectUserInitiatedEvent(global::Com.EVBEZO.Yarkon.Agent.Events.NetworkDisconnectUserInitiated request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
      {
        return SendNetworkDisconnectUserInitiatedEvent(request, new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
      public virtual global::Com.EVBEZO.Yarkon.Common.YarkonReply SendNetworkDisconnectUserInitiatedEvent(global::Com.EVBEZO.Yarkon.Agent.Events.NetworkDisconnectUserInitiated request, grpc::CallOptions options)
      {
        return CallInvoker.BlockingUnaryCall(__Method_SendNetworkDisconnectUserInitiatedEvent, null, options, request);
      }
      [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
      public virtual global::Com.EVBEZO.Yarkon.Common.YarkonReply SendSettingsGeneralDisableConnectOnLaunchEvent(global::Com.EVBEZO.Yarkon.Agent.Events.SettingsGeneralDisableConnectOnLaunch request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
      {
        return SendSettingsGeneralDisableConnectOnLaunchEvent(request, new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
      public virtual global::Com.EVBEZO.Yarkon.Common.YarkonReply SendSettingsGeneralDisableConnectOnLaunchEvent(global::Com.EVBEZO.Yarkon.Agent.Events.SettingsGeneralDisableConnectOnLaunch request, grpc::CallOptions options)
      {
        return CallInvoker.BlockingUnaryCall(__Method_SendSettingsGeneralDisableConnectOnLaunchEvent, null, options, request);
      }
      [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
      public virtual global::Com.EVBEZO.Yarkon.Common.YarkonReply SendWorkspaceLaunchEvent(global::Com.EVBEZO.Yarkon.Agent.Events.WorkspaceLaunch request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
      {
        return SendWorkspaceLaunchEvent(request, new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
      public virtual global::Com.EVBEZO.Yarkon.Common.YarkonReply SendWorkspaceLaunchEvent(global::Com.EVBEZO.Yarkon.Agent.Events.WorkspaceLaunch request, grpc::CallOptions options)
      {
        return CallInvoker.BlockingUnaryCall(__Method_SendWorkspaceLaunchEvent, null, options, request);
      }
      [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
      public virtual global::Com.EVBEZO.Yarkon.Common.YarkonReply SendNetworkConnectSuccessEvent(global::Com.EVBEZO.Yarkon.Agent.Events.NetworkConnectSuccess request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
      {
        return SendNetworkConnectSuccessEvent(request, new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
      public virtual global::Com.EVBEZO.Yarkon.Common.YarkonReply SendNetworkConnectSuccessEvent(global::Com.EVBEZO.Yarkon.Agent.Events.NetworkConnectSuccess request, grpc::CallOptions options)
      {
        return CallInvoker.BlockingUnaryCall(__Method_SendNetworkConnectSuccessEvent, null, options, request);
      }
      [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
      public virtual global::Com.EVBEZO.Yarkon.Common.YarkonReply SendNetworkConnectFailureEvent(global::Com.EVBEZO.Yarkon.Agent.Events.NetworkConnectFailure request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
      {
        return SendNetworkConnectFailureEvent(request, new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
      public virtual global::Com.EVBEZO.Yarkon.Common.YarkonReply SendNetworkConnectFailureEvent(global::Com.EVBEZO.Yarkon.Agent.Events.NetworkConnectFailure request, grpc::CallOptions options)
      {
        return CallInvoker.BlockingUnaryCall(__Method_SendNetworkConnectFailureEvent, null, options, request);
      }
      [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
      public virtual global::Com.EVBEZO.Yarkon.Common.YarkonReply SendTrafficSwgUrlWarnEvent(global::Com.EVBEZO.Yarkon.Agent.Events.TrafficSwgUrlWarn request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
      {
        return SendTrafficSwgUrlWarnEvent(request, new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
      public virtual global::Com.EVBEZO.Yarkon.Common.YarkonReply SendTrafficSwgUrlWarnEvent(global::Com.EVBEZO.Yarkon.Agent.Events.TrafficSwgUrlWarn request, grpc::CallOptions options)
      {
        return CallInvoker.BlockingUnaryCall(__Method_SendTrafficSwgUrlWarnEvent, null, options, request);
      }
      [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
      public virtual global::Com.EVBEZO.Yarkon.Common.YarkonReply SendNetworkChooseNetworkEvent(global::Com.EVBEZO.Yarkon.Agent.Events.NetworkChooseNetwork request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
      {
        return SendNetworkChooseNetworkEvent(request, new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
      public virtual global::Com.EVBEZO.Yarkon.Common.YarkonReply SendNetworkChooseNetworkEvent(global::Com.EVBEZO.Yarkon.Agent.Events.NetworkChooseNetwork request, grpc::CallOptions options)
      {
        return CallInvoker.BlockingUnaryCall(__Method_SendNetworkChooseNetworkEvent, null, options, request);
      }
      [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
      public virtual global::Com.EVBEZO.Yarkon.Common.YarkonReply SendSettingsNetworkTrustedNetworkAddedEvent(global::Com.EVBEZO.Yarkon.Agent.Events.SettingsNetworkTrustedNetworkAdded request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
      {
        return SendSettingsNetworkTrustedNetworkAddedEvent(request, new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
      public virtual global::Com.EVBEZO.Yarkon.Common.YarkonReply SendSettingsNetworkTrustedNetworkAddedEvent(global::Com.EVBEZO.Yarkon.Agent.Events.SettingsNetworkTrustedNetworkAdded request, grpc::CallOptions options)
      {
        return CallInvoker.BlockingUnaryCall(__Method_SendSettingsNetworkTrustedNetworkAddedEvent, null, options, request);
      }
      [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
      public virtual global::Com.EVBEZO.Yarkon.Common.YarkonReply SendSdpLoginSuccessEvent(global::Com.EVBEZO.Yarkon.Agent.Events.SdpLoginSuccess request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
      {
        return SendSdpLoginSuccessEvent(request, new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
      public virtual global::Com.EVBEZO.Yarkon.Common.YarkonReply SendSdpLoginSuccessEvent(global::Com.EVBEZO.Yarkon.Agent.Events.SdpLoginSuccess request, grpc::CallOptions options)
      {
        return CallInvoker.BlockingUnaryCall(__Method_SendSdpLoginSuccessEvent, null, options, request);
      }
      [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
      public virtual global::Com.EVBEZO.Yarkon.Common.YarkonReply SendSupportSupportRunTroubleshootingStartEvent(global::Com.EVBEZO.Yarkon.Agent.Events.SupportSupportRunTroubleshootingStart request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
      {
        return SendSupportSupportRunTroubleshootingStartEvent(request, new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
      public virtual global::Com.EVBEZO.Yarkon.Common.YarkonReply SendSupportSupportRunTroubleshootingStartEvent(global::Com.EVBEZO.Yarkon.Agent.Events.SupportSupportRunTroubleshootingStart request, grpc::CallOptions options)
      {
        return CallInvoker.BlockingUnaryCall(__Method_SendSupportSupportRunTroubleshootingStartEvent, null, options, request);
      }
      [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
      public virtual global::Com.EVBEZO.Yarkon.Common.YarkonReply SendSdpSocketDroppedEvent(global::Com.EVBEZO.Yarkon.Agent.Events.SdpSocketDropped request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
      {
        return SendSdpSocketDroppedEvent(request, new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
      public virtual global::Com.EVBEZO.Yarkon.Common.YarkonReply SendSdpSocketDroppedEvent(global::Com.EVBEZO.Yarkon.Agent.Events.SdpSocketDropped request, grpc::CallOptions options)
      {
        return CallInvoker.BlockingUnaryCall(__Method_SendSdpSocketDroppedEvent, null, options, request);
      }
      [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
      public virtual global::Com.EVBEZO.Yarkon.Common.YarkonReply SendWorkspaceLogoutEvent(global::Com.EVBEZO.Yarkon.Agent.Events.WorkspaceLogout request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
      {
        return SendWorkspaceLogoutEvent(request, new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
      public virtual global::Com.EVBEZO.Yarkon.Common.YarkonReply SendWorkspaceLogoutEvent(global::Com.EVBEZO.Yarkon.Agent.Events.WorkspaceLogout request, grpc::CallOptions options)
      {
        return CallInvoker.BlockingUnaryCall(__Method_SendWorkspaceLogoutEvent, null, options, request);
      }
      [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
      public virtual global::Com.EVBEZO.Yarkon.Common.YarkonReply SendSupportUserGuidesEnterEvent(global::Com.EVBEZO.Yarkon.Agent.Events.SupportUserGuidesEnter request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
      {
        return SendSupportUserGuidesEnterEvent(request, new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
      public virtual global::Com.EVBEZO.Yarkon.Common.YarkonReply SendSupportUserGuidesEnterEvent(global::Com.EVBEZO.Yarkon.Agent.Events.SupportUserGuidesEnter request, grpc::CallOptions options)
      {
        return CallInvoker.BlockingUnaryCall(__Method_SendSupportUserGuidesEnterEvent, null, options, request);
      }
      [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
      public virtual global::Com.EVBEZO.Yarkon.Common.YarkonReply SendSettingsGeneralEnableConnectOnLaunchEvent(global::Com.EVBEZO.Yarkon.Agent.Events.SettingsGeneralEnableConnectOnLaunch request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
      {
        return SendSettingsGeneralEnableConnectOnLaunchEvent(request, new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
      public virtual global::Com.EVBEZO.Yarkon.Common.YarkonReply SendSettingsGeneralEnableConnectOnLaunchEvent(global::Com.EVBEZO.Yarkon.Agent.Events.SettingsGeneralEnableConnectOnLaunch request, grpc::CallOptions options)
      {
        return CallInvoker.BlockingUnaryCall(__Method_SendSettingsGeneralEnableConnectOnLaunchEvent, null, options, request);
      }
      [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
      public virtual global::Com.EVBEZO.Yarkon.Common.YarkonReply SendSettingsGeneralEnableNotificationsEvent(global::Com.EVBEZO.Yarkon.Agent.Events.SettingsGeneralEnableNotifications request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
      {
        return SendSettingsGeneralEnableNotificationsEvent(request, new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
      public virtual global::Com.EVBEZO.Yarkon.Common.YarkonReply SendSettingsGeneralEnableNotificationsEvent(global::Com.EVBEZO.Yarkon.Agent.Events.SettingsGeneralEnableNotifications request, grpc::CallOptions options)
      {
        return CallInvoker.BlockingUnaryCall(__Method_SendSettingsGeneralEnableNotificationsEvent, null, options, request);
      }
      [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
      public virtual global::Com.EVBEZO.Yarkon.Common.YarkonReply SendDeviceRegisterEvent(global::Com.EVBEZO.Yarkon.Agent.Events.DeviceRegister request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
      {
        return SendDeviceRegisterEvent(request, new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
      public virtual global::Com.EVBEZO.Yarkon.Common.YarkonReply SendDeviceRegisterEvent(global::Com.EVBEZO.Yarkon.Agent.Events.DeviceRegister request, grpc::CallOptions options)
      {
        return CallInvoker.BlockingUnaryCall(__Method_SendDeviceRegisterEvent, null, options, request);
      }
      [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
      public virtual global::Com.EVBEZO.Yarkon.Common.YarkonReply SendNetworkConnectUserInitiatedEvent(global::Com.EVBEZO.Yarkon.Agent.Events.NetworkConnectUserInitiated request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
      {
        return SendNetworkConnectUserInitiatedEvent(request, new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
      public virtual global::Com.EVBEZO.Yarkon.Common.YarkonReply SendNetworkConnectUserInitiatedEvent(global::Com.EVBEZO.Yarkon.Agent.Events.NetworkConnectUserInitiated request, grpc::CallOptions options)
      {
        return CallInvoker.BlockingUnaryCall(__Method_SendNetworkConnectUserInitiatedEvent, null, options, request);
      }
      [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
      public virtual global::Com.EVBEZO.Yarkon.Common.YarkonReply SendSettingsNetworkDisableAlwaysOnEvent(global::Com.EVBEZO.Yarkon.Agent.Events.SettingsNetworkDisableAlwaysOn request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
      {
        return SendSettingsNetworkDisableAlwaysOnEvent(request, new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
      public virtual global::Com.EVBEZO.Yarkon.Common.YarkonReply SendSettingsNetworkDisableAlwaysOnEvent(global::Com.EVBEZO.Yarkon.Agent.Events.SettingsNetworkDisableAlwaysOn request, grpc::CallOptions options)
      {
        return CallInvoker.BlockingUnaryCall(__Method_SendSettingsNetworkDisableAlwaysOnEvent, null, options, request);
      }
      [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
      public virtual global::Com.EVBEZO.Yarkon.Common.YarkonReply SendSystemSleepEvent(global::Com.EVBEZO.Yarkon.Agent.Events.SystemSleep request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
      {
        return SendSystemSleepEvent(request, new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
      public virtual global::Com.EVBEZO.Yarkon.Common.YarkonReply SendSystemSleepEvent(global::Com.EVBEZO.Yarkon.Agent.Events.SystemSleep request, grpc::CallOptions options)
      {
        return CallInvoker.BlockingUnaryCall(__Method_SendSystemSleepEvent, null, options, request);
      }
      [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
      public virtual global::Com.EVBEZO.Yarkon.Common.YarkonReply SendWorkspaceWebAuthSuccessEvent(global::Com.EVBEZO.Yarkon.Agent.Events.WorkspaceWebAuthSuccess request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
      {
        return SendWorkspaceWebAuthSuccessEvent(request, new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
      public virtual global::Com.EVBEZO.Yarkon.Common.YarkonReply SendWorkspaceWebAuthSuccessEvent(global::Com.EVBEZO.Yarkon.Agent.Events.WorkspaceWebAuthSuccess request, grpc::CallOptions options)
      {
        return CallInvoker.BlockingUnaryCall(__Method_SendWorkspaceWebAuthSuccessEvent, null, options, request);
      }
      [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
      public virtual global::Com.EVBEZO.Yarkon.Common.YarkonReply SendSdpLoginEvent(global::Com.EVBEZO.Yarkon.Agent.Events.SdpLogin request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
      {
        return SendSdpLoginEvent(request, new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
      public virtual global::Com.EVBEZO.Yarkon.Common.YarkonReply SendSdpLoginEvent(global::Com.EVBEZO.Yarkon.Agent.Events.SdpLogin request, grpc::CallOptions options)
      {
        return CallInvoker.BlockingUnaryCall(__Method_SendSdpLoginEvent, null, options, request);
      }
      [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
      public virtual global::Com.EVBEZO.Yarkon.Common.YarkonReply SendNetworkDisconnectAppInitiatedEvent(global::Com.EVBEZO.Yarkon.Agent.Events.NetworkDisconnectAppInitiated request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
      {
        return SendNetworkDisconnectAppInitiatedEvent(request, new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
      public virtual global::Com.EVBEZO.Yarkon.Common.YarkonReply SendNetworkDisconnectAppInitiatedEvent(global::Com.EVBEZO.Yarkon.Agent.Events.NetworkDisconnectAppInitiated request, grpc::CallOptions options)
      {
        return CallInvoker.BlockingUnaryCall(__Method_SendNetworkDisconnectAppInitiatedEvent, null, options, request);
      }
      [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
      public virtual global::Com.EVBEZO.Yarkon.Common.YarkonReply SendTrafficMalwareProtectionInfectedPayloadEvent(global::Com.EVBEZO.Yarkon.Agent.Events.TrafficMalwareProtectionInfectedPayload request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
      {
        return SendTrafficMalwareProtectionInfectedPayloadEvent(request, new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
      public virtual global::Com.EVBEZO.Yarkon.Common.YarkonReply SendTrafficMalwareProtectionInfectedPayloadEvent(global::Com.EVBEZO.Yarkon.Agent.Events.TrafficMalwareProtectionInfectedPayload request, grpc::CallOptions options)
      {
        return CallInvoker.BlockingUnaryCall(__Method_SendTrafficMalwareProtectionInfectedPayloadEvent, null, options, request);
      }
      [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
      public virtual global::Com.EVBEZO.Yarkon.Common.YarkonReply SendTrafficMalwareProtectionScanSkippedEvent(global::Com.EVBEZO.Yarkon.Agent.Events.TrafficMalwareProtectionScanSkipped request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
      {
        return SendTrafficMalwareProtectionScanSkippedEvent(request, new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
      public virtual global::Com.EVBEZO.Yarkon.Common.YarkonReply SendTrafficMalwareProtectionScanSkippedEvent(global::Com.EVBEZO.Yarkon.Agent.Events.TrafficMalwareProtectionScanSkipped request, grpc::CallOptions options)
      {
        return CallInvoker.BlockingUnaryCall(__Method_SendTrafficMalwareProtectionScanSkippedEvent, null, options, request);
      }
      [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
      public virtual global::Com.EVBEZO.Yarkon.Common.YarkonReply SendBIGeneralEvent(global::Com.EVBEZO.Yarkon.Agent.Events.BiGeneralEvent request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
      {
        return SendBIGeneralEvent(request, new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
      public virtual global::Com.EVBEZO.Yarkon.Common.YarkonReply SendBIGeneralEvent(global::Com.EVBEZO.Yarkon.Agent.Events.BiGeneralEvent request, grpc::CallOptions options)
      {
        return CallInvoker.BlockingUnaryCall(__Method_SendBIGeneralEvent, null, options, request);
      }
      [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
      public virtual global::Com.EVBEZO.Yarkon.Common.YarkonReply SendBIGeneralErrorEvent(global::Com.EVBEZO.Yarkon.Agent.Events.BiGeneralErrorEvent request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
      {
        return SendBIGeneralErrorEvent(request, new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
      public virtual global::Com.EVBEZO.Yarkon.Common.YarkonReply SendBIGeneralErrorEvent(global::Com.EVBEZO.Yarkon.Agent.Events.BiGeneralErrorEvent request, grpc::CallOptions options)
      {
        return CallInvoker.BlockingUnaryCall(__Method_SendBIGeneralErrorEvent, null, options, request);
      }
      [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
      public virtual global::Com.EVBEZO.Yarkon.Common.YarkonReply SendSecurityEvent(global::Com.EVBEZO.Yarkon.Agent.Events.SecurityEvent request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
      {
        return SendSecurityEvent(request, new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
      public virtual global::Com.EVBEZO.Yarkon.Common.YarkonReply SendSecurityEvent(global::Com.EVBEZO.Yarkon.Agent.Events.SecurityEvent request, grpc::CallOptions options)
      {
        return CallInvoker.BlockingUnaryCall(__Method_SendSecurityEvent, null, options, request);
      }
      [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
      public virtual global::Com.EVBEZO.Yarkon.Common.YarkonReply SendAgentSecurityEvent(global::Com.EVBEZO.Yarkon.Agent.Events.Security.Events.AgentSecurityEvent request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
      {
        return SendAgentSecurityEvent(request, new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
      public virtual global::Com.EVBEZO.Yarkon.Common.YarkonReply SendAgentSecurityEvent(global::Com.EVBEZO.Yarkon.Agent.Events.Security.Events.AgentSecurityEvent request, grpc::CallOptions options)
      {
        return CallInvoker.BlockingUnaryCall(__Method_SendAgentSecurityEvent, null, options, request);
      }
      /// <summary>Creates a new instance of client from given <c>ClientBaseConfiguration</c>.</summary>
      [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
      protected override YarkonAgentServiceClient NewInstance(ClientBaseConfiguration configuration)
      {
        return new YarkonAgentServiceClient(configuration);
      }
    }

  }
}
#endregion
