using Com.EVBEZO.Yarkon.Agent.Common;
using Com.EVBEZO.Yarkon.Agent.Events;
using Com.EVBEZO.Yarkon.Agent.Events.Security.Events;
using Com.EVBEZO.Yarkon.Common;
using Grpc.Core;
using Xunit;
using DeviceType = Com.EVBEZO.Yarkon.Agent.Common.DeviceType;
using Error = Com.EVBEZO.Yarkon.Common.Error;

namespace Tests.Com;

/// <summary>
/// Sends events through the generated YarkonAgentServiceClient to an in-process invoker that,
/// like a channel and a server would, runs the method's request marshaller both ways, hands the
/// decoded request to a handler, and runs the response marshaller both ways on its reply.
/// </summary>
public class YarkonAgentServiceClientTests
{
    [Fact]
    public void SendNetworkPingEvent_RoundTripsRequestAndReply()
    {
        var invoker = new LoopbackInvoker(request =>
        {
            var ping = (NetworkPing)request;
            return new YarkonReply
            {
                Error = new Error { HasError = true, ServerError = new ServerError { Error = "latency " + ping.Latency } },
            };
        });
        var client = new YarkonAgentService.YarkonAgentServiceClient(invoker);
        var sent = new NetworkPing
        {
            AgentCommon = new AgentCommonAttributes { TenantId = "tenant-1", DeviceType = DeviceType.Desktop, VpnConnected = true },
            GatewayLocation = "fra",
            Latency = 12.5,
            Network = new Network { NetworkId = "n1", NetworkName = "home" },
            VpnAttributes = new VpnAttributes { Protocol = VPN_PROTOCOL_TYPE.Wireguard, PublicIp = "192.0.2.1" },
        };

        YarkonReply reply = client.SendNetworkPingEvent(sent);

        Assert.Equal("/com.evbezo.yarkon.agent.events.YarkonAgentService/SendNetworkPingEvent", invoker.LastMethod);
        Assert.Equal(sent, invoker.LastRequest);
        Assert.True(reply.Error.HasError);
        Assert.Equal(Error.ErrorUnionOneofCase.ServerError, reply.Error.ErrorUnionCase);
        Assert.Equal("latency 12.5", reply.Error.ServerError.Error);
    }

    [Fact]
    public void SendAgentSecurityEvent_CarriesTheAntiTamperingEvent()
    {
        var invoker = new LoopbackInvoker(_ => new YarkonReply { Error = new Error() });
        var client = new YarkonAgentService.YarkonAgentServiceClient(invoker);
        var sent = new AgentSecurityEvent
        {
            AgentCommon = new AgentCommonAttributes { DeviceId = "dev" },
            AntiTamperingEvent = new AntiTamperingEvent
            {
                Action = CommonAction.ActionBlock,
                Metadata = new EventMetadata { ProductFamily = CommonProductFamily.ProductFamilyAntiTampering, Severity = CommonSeverity.SeverityMedium },
                RegistryOperation = new RegistryOperation { Operation = RegistryOperationType.SetValue, KeyPath = @"HKLM\SOFTWARE\x", ValueName = "" },
            },
        };

        YarkonReply reply = client.SendAgentSecurityEvent(sent, new CallOptions());

        Assert.Equal("/com.evbezo.yarkon.agent.events.YarkonAgentService/SendAgentSecurityEvent", invoker.LastMethod);
        var received = (AgentSecurityEvent)invoker.LastRequest;
        Assert.Equal(sent, received);
        // proto3 optional: an empty value name that was set stays distinguishable from an unset one.
        Assert.True(received.AntiTamperingEvent.RegistryOperation.HasValueName);
        Assert.False(received.AntiTamperingEvent.RegistryOperation.HasValueType);
        Assert.False(reply.Error.HasError);
    }

    [Fact]
    public void ServiceSchema_ResolvesEveryRequestToTheClassItsMarshallerCarries()
    {
        // agents_rpc.proto links the event descriptors that the first-commit holders and the generated
        // files build; each request type must map to its class, at its index, with every field's property.
        var formatter = new Google.Protobuf.JsonFormatter(Google.Protobuf.JsonFormatter.Settings.Default.WithFormatDefaultValues(true));
        foreach (var method in YarkonAgentService.Descriptor.Methods)
        {
            var message = (Google.Protobuf.IMessage)Activator.CreateInstance(method.InputType.ClrType);
            Assert.Same(method.InputType, message.Descriptor);
            Assert.StartsWith("{", formatter.Format(message));
        }

        // The reporter sets tenant_token_based, which the older device_register_failed.proto lacked.
        Assert.Contains("\"tenantTokenBased\": true", formatter.Format(new DeviceRegisterFailed { TenantTokenBased = true }));
    }

    private sealed class LoopbackInvoker : CallInvoker
    {
        private readonly Func<object, object> handler;

        public LoopbackInvoker(Func<object, object> handler) => this.handler = handler;

        public string LastMethod { get; private set; }
        public object LastRequest { get; private set; }

        public override TResponse BlockingUnaryCall<TRequest, TResponse>(Method<TRequest, TResponse> method, string host, CallOptions options, TRequest request)
        {
            LastMethod = method.FullName;
            TRequest received = RoundTrip(method.RequestMarshaller, request);
            LastRequest = received;
            return RoundTrip(method.ResponseMarshaller, (TResponse)handler(received));
        }

        private static T RoundTrip<T>(Marshaller<T> marshaller, T value)
        {
            var writer = new BufferContext();
            marshaller.ContextualSerializer(value, writer);
            return marshaller.ContextualDeserializer(new PayloadContext(writer.Payload));
        }

        public override AsyncUnaryCall<TResponse> AsyncUnaryCall<TRequest, TResponse>(Method<TRequest, TResponse> method, string host, CallOptions options, TRequest request) => throw new NotSupportedException();
        public override AsyncServerStreamingCall<TResponse> AsyncServerStreamingCall<TRequest, TResponse>(Method<TRequest, TResponse> method, string host, CallOptions options, TRequest request) => throw new NotSupportedException();
        public override AsyncClientStreamingCall<TRequest, TResponse> AsyncClientStreamingCall<TRequest, TResponse>(Method<TRequest, TResponse> method, string host, CallOptions options) => throw new NotSupportedException();
        public override AsyncDuplexStreamingCall<TRequest, TResponse> AsyncDuplexStreamingCall<TRequest, TResponse>(Method<TRequest, TResponse> method, string host, CallOptions options) => throw new NotSupportedException();
    }

    private sealed class BufferContext : SerializationContext
    {
        private readonly System.Buffers.ArrayBufferWriter<byte> buffer = new();
        private byte[] completed;

        public byte[] Payload => completed ?? buffer.WrittenSpan.ToArray();

        public override void Complete(byte[] payload) => completed = payload;
        public override System.Buffers.IBufferWriter<byte> GetBufferWriter() => buffer;
        public override void SetPayloadLength(int payloadLength) { }
        public override void Complete() { }
    }

    private sealed class PayloadContext : DeserializationContext
    {
        private readonly byte[] payload;

        public PayloadContext(byte[] payload) => this.payload = payload;

        public override int PayloadLength => payload.Length;
        public override byte[] PayloadAsNewBuffer() => (byte[])payload.Clone();
        public override System.Buffers.ReadOnlySequence<byte> PayloadAsReadOnlySequence() => new(payload);
    }
}
