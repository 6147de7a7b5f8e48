/*
 * Builds the protobuf file descriptor that VpnConnection and VpnConnectionList read their message
 * descriptors from. The Base64 text is decoded to bytes and handed, together with three dependency
 * descriptors, to FileDescriptor.FromGeneratedCode. VpnConnectionList reads MessageTypes[1], which
 * works only because it is the second entry registered here.
 */
using System;
using Google.Protobuf.Reflection;

namespace Com.EVBEZO.Yarkon.Agent.Events {

    public static class ErrorVpnConnectionReflection {
        public static FileDescriptor Descriptor {
            get { return descriptor; }
        }
        /// <summary>
        /// Assigned once in the static constructor and read through Descriptor, which can therefore
        /// never return an unbuilt value.
        /// </summary>
        private static FileDescriptor descriptor;

        static ErrorVpnConnectionReflection() {
            ProtoRuntime.RuntimeBootstrap.EnsureInitialized();
            // Dependencies must be built before this file, and reading their Descriptor properties
            // ensures that. The message list order here fixes the indices, so VpnConnection is 0
            // and VpnConnectionList is 1. Reordering these entries would break
            // VpnConnectionList.Descriptor.
            descriptor = FileDescriptor.FromGeneratedCode(
                System.Convert.FromBase64String(
                    string.Concat(
                      "ChplcnJvcl92cG5fY29ubmVjdGlvbi5wcm90bxIbY29tLnA4MS55YXJrb24u",
                      "YWdlbnQuZXZlbnRzGhJhZ2VudF9jb21tb24ucHJvdG8aC2Vycm9yLnByb3Rv",
                      "GhR2cG5fYXR0cmlidXRlcy5wcm90byLQAQoNVnBuQ29ubmVjdGlvbhJICgxh",
                      "Z2VudF9jb21tb24YASABKAsyMi5jb20ucDgxLnlhcmtvbi5hZ2VudC5jb21t",
                      "b24uQWdlbnRDb21tb25BdHRyaWJ1dGVzEjEKBWVycm9yGAIgASgLMiIuY29t",
                      "LnA4MS55YXJrb24uYWdlbnQuY29tbW9uLkVycm9yEkIKDnZwbl9hdHRyaWJ1",
                      "dGVzGAMgASgLMiouY29tLnA4MS55YXJrb24uYWdlbnQuY29tbW9uLlZwbkF0",
                      "dHJpYnV0ZXMiTwoRVnBuQ29ubmVjdGlvbkxpc3QSOgoGZXZlbnRzGAEgAygL",
                      "MiouY29tLnA4MS55YXJrb24uYWdlbnQuZXZlbnRzLlZwbkNvbm5lY3Rpb25C",
                      "HwobY29tLnA4MS55YXJrb24uYWdlbnQuZXZlbnRzUAFiBnByb3RvMw=="
                    )),
                new FileDescriptor[] {
                    global::Com.EVBEZO.Yarkon.Agent.Common.AgentCommonReflection.Descriptor,
                    global::Com.EVBEZO.Yarkon.Agent.Common.ErrorReflection.Descriptor,
                    global::Com.EVBEZO.Yarkon.Agent.Common.VpnAttributesReflection.Descriptor,
                },
                new GeneratedClrTypeInfo(null, null, new GeneratedClrTypeInfo[] {
                    new GeneratedClrTypeInfo(typeof(global::Com.EVBEZO.Yarkon.Agent.Events.VpnConnection), global::Com.EVBEZO.Yarkon.Agent.Events.VpnConnection.Parser, new[]{ "AgentCommon", "Error", "VpnAttributes" }, null, null, null, null),
                    new GeneratedClrTypeInfo(typeof(global::Com.EVBEZO.Yarkon.Agent.Events.VpnConnectionList), global::Com.EVBEZO.Yarkon.Agent.Events.VpnConnectionList.Parser, new[]{ "Events" }, null, null, null, null)
                }));
        }
    }
}
