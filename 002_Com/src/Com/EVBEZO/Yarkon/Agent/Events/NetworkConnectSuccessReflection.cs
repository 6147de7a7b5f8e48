/*
 * Builds the protobuf file descriptor behind NetworkConnectSuccess and NetworkConnectSuccessList
 * the first time the class is used. The static constructor turns the embedded Base64 text into
 * bytes and passes them, with three dependency descriptors, to FileDescriptor.FromGeneratedCode.
 * Any message class that indexes Descriptor.MessageTypes relies on the order of the
 * GeneratedClrTypeInfo entries below.
 */
using System;
using Google.Protobuf.Reflection;

namespace Com.EVBEZO.Yarkon.Agent.Events {

    public static class NetworkConnectSuccessReflection {

        public static FileDescriptor Descriptor {
            get { return descriptor; }
        }
        /// <summary>
        /// Set only by the static constructor. The runtime runs that constructor before the first
        /// access to Descriptor, so readers get either the built descriptor or a
        /// TypeInitializationException if building failed.
        /// </summary>
        private static FileDescriptor descriptor;

        static NetworkConnectSuccessReflection() {
            ProtoRuntime.RuntimeBootstrap.EnsureInitialized();
            // Reading each dependency's Descriptor runs that class's static constructor first, so
            // dependencies are always built before this file. Each GeneratedClrTypeInfo pairs a
            // CLR type and its parser with its property names in field order, so AgentCommon,
            // Network and VpnAttributes map to fields 1 to 3.
            descriptor = FileDescriptor.FromGeneratedCode(
                System.Convert.FromBase64String(
                    string.Concat(
                      "Ch1uZXR3b3JrX2Nvbm5lY3Rfc3VjY2Vzcy5wcm90bxIbY29tLnA4MS55YXJr",
                      "b24uYWdlbnQuZXZlbnRzGhJhZ2VudF9jb21tb24ucHJvdG8aDW5ldHdvcmsu",
                      "cHJvdG8aFHZwbl9hdHRyaWJ1dGVzLnByb3RvItwBChVOZXR3b3JrQ29ubmVj",
                      "dFN1Y2Nlc3MSSAoMYWdlbnRfY29tbW9uGAEgASgLMjIuY29tLnA4MS55YXJr",
                      "b24uYWdlbnQuY29tbW9uLkFnZW50Q29tbW9uQXR0cmlidXRlcxI1CgduZXR3",
                      "b3JrGAIgASgLMiQuY29tLnA4MS55YXJrb24uYWdlbnQuY29tbW9uLk5ldHdv",
                      "cmsSQgoOdnBuX2F0dHJpYnV0ZXMYAyABKAsyKi5jb20ucDgxLnlhcmtvbi5h",
                      "Z2VudC5jb21tb24uVnBuQXR0cmlidXRlcyJfChlOZXR3b3JrQ29ubmVjdFN1",
                      "Y2Nlc3NMaXN0EkIKBmV2ZW50cxgBIAMoCzIyLmNvbS5wODEueWFya29uLmFn",
                      "ZW50LmV2ZW50cy5OZXR3b3JrQ29ubmVjdFN1Y2Nlc3NCHwobY29tLnA4MS55",
                      "YXJrb24uYWdlbnQuZXZlbnRzUAFiBnByb3RvMw=="
                    )),
                new FileDescriptor[] {
                    global::Com.EVBEZO.Yarkon.Agent.Common.AgentCommonReflection.Descriptor,
                    global::Com.EVBEZO.Yarkon.Agent.Common.NetworkReflection.Descriptor,
                    global::Com.EVBEZO.Yarkon.Agent.Common.VpnAttributesReflection.Descriptor,
                },
                new GeneratedClrTypeInfo(null, null, new GeneratedClrTypeInfo[] {
                    new GeneratedClrTypeInfo(typeof(global::Com.EVBEZO.Yarkon.Agent.Events.NetworkConnectSuccess), global::Com.EVBEZO.Yarkon.Agent.Events.NetworkConnectSuccess.Parser, new[]{ "AgentCommon", "Network", "VpnAttributes" }, null, null, null, null),
                    new GeneratedClrTypeInfo(typeof(global::Com.EVBEZO.Yarkon.Agent.Events.NetworkConnectSuccessList), global::Com.EVBEZO.Yarkon.Agent.Events.NetworkConnectSuccessList.Parser, new[]{ "Events" }, null, null, null, null)
                }));
        }
    }
}
