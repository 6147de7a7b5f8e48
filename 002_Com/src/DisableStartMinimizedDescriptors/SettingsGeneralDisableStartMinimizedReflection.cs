/*
 * Builds and publishes the protobuf file descriptor for the SettingsGeneralDisableStartMinimized
 * and SettingsGeneralDisableStartMinimizedList messages. The static constructor decodes an
 * embedded base64 descriptor, links it to the AgentCommonReflection descriptor it imports, and
 * binds each message to its C# class, parser and property names. The message classes then read
 * their own descriptors from it by index.
 */
#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace Com.EVBEZO.Yarkon.Agent.Events {
    /// <summary>Holder for reflection information generated from settings_general_disable_start_minimized.proto</summary>
    public static class SettingsGeneralDisableStartMinimizedReflection {

        #region Descriptor
        /// <summary>
        /// Set once by the static constructor, which the runtime runs before the first read of
        /// Descriptor, so readers see it filled unless initialization threw.
        /// </summary>
        private static pbr::FileDescriptor descriptor;

        public static pbr::FileDescriptor Descriptor {
          get { return descriptor; }
        }

        static SettingsGeneralDisableStartMinimizedReflection() {
          byte[] descriptorData = global::System.Convert.FromBase64String(
              string.Concat(
                "Ci5zZXR0aW5nc19nZW5lcmFsX2Rpc2FibGVfc3RhcnRfbWluaW1pemVkLnBy",
                "b3RvEhtjb20ucDgxLnlhcmtvbi5hZ2VudC5ldmVudHMaEmFnZW50X2NvbW1v",
                "bi5wcm90byJwCiRTZXR0aW5nc0dlbmVyYWxEaXNhYmxlU3RhcnRNaW5pbWl6",
                "ZWQSSAoMYWdlbnRfY29tbW9uGAEgASgLMjIuY29tLnA4MS55YXJrb24uYWdl",
                "bnQuY29tbW9uLkFnZW50Q29tbW9uQXR0cmlidXRlcyJ9CihTZXR0aW5nc0dl",
                "bmVyYWxEaXNhYmxlU3RhcnRNaW5pbWl6ZWRMaXN0ElEKBmV2ZW50cxgBIAMo",
                "CzJBLmNvbS5wODEueWFya29uLmFnZW50LmV2ZW50cy5TZXR0aW5nc0dlbmVy",
                "YWxEaXNhYmxlU3RhcnRNaW5pbWl6ZWRCHwobY29tLnA4MS55YXJrb24uYWdl",
                "bnQuZXZlbnRzUAFiBnByb3RvMw=="));
          // The entry order sets the MessageTypes indexes: the single message is 0, which its
          // Descriptor property reads, and the List type is 1. "AgentCommon" and "Events" name the
          // C# properties that reflection maps to each message's field.
          descriptor = pbr::FileDescriptor.FromGeneratedCode(descriptorData,
              new pbr::FileDescriptor[] { global::Com.EVBEZO.Yarkon.Agent.Common.AgentCommonReflection.Descriptor, },
              new pbr::GeneratedClrTypeInfo(null, null, new pbr::GeneratedClrTypeInfo[] {
            new pbr::GeneratedClrTypeInfo(typeof(global::Com.EVBEZO.Yarkon.Agent.Events.SettingsGeneralDisableStartMinimized), global::Com.EVBEZO.Yarkon.Agent.Events.SettingsGeneralDisableStartMinimized.Parser, new[]{ "AgentCommon" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Com.EVBEZO.Yarkon.Agent.Events.SettingsGeneralDisableStartMinimizedList), global::Com.EVBEZO.Yarkon.Agent.Events.SettingsGeneralDisableStartMinimizedList.Parser, new[]{ "Events" }, null, null, null, null)
          }));
        }
        #endregion

    }
}

#endregion Designer generated code
