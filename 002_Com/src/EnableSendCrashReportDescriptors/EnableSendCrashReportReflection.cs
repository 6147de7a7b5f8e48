/*
 * Builds and publishes the protobuf file descriptor for the SettingsGeneralEnableSendCrashReport
 * and SettingsGeneralEnableSendCrashReportList messages. The static constructor decodes an
 * embedded base64 descriptor, links it to the AgentCommonReflection descriptor it imports, and
 * binds each message to its C# class, parser and property names. The message classes then look up
 * their descriptors in it by position.
 */
#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace Com.EVBEZO.Yarkon.Agent.Events {
    /// <summary>Holder for reflection information generated from settings_general_enable_send_crash_report.proto</summary>
    public static class SettingsGeneralEnableSendCrashReportReflection {

        #region Descriptor
        /// <summary>
        /// Filled once by the static constructor, which the runtime runs before Descriptor is first
        /// read, so readers see it set unless initialization failed.
        /// </summary>
        private static pbr::FileDescriptor descriptor;

        public static pbr::FileDescriptor Descriptor {
          get { return descriptor; }
        }

        static SettingsGeneralEnableSendCrashReportReflection() {
          byte[] descriptorData = global::System.Convert.FromBase64String(
              string.Concat(
                "Ci9zZXR0aW5nc19nZW5lcmFsX2VuYWJsZV9zZW5kX2NyYXNoX3JlcG9ydC5w",
                "cm90bxIbY29tLnA4MS55YXJrb24uYWdlbnQuZXZlbnRzGhJhZ2VudF9jb21t",
                "b24ucHJvdG8icAokU2V0dGluZ3NHZW5lcmFsRW5hYmxlU2VuZENyYXNoUmVw",
                "b3J0EkgKDGFnZW50X2NvbW1vbhgBIAEoCzIyLmNvbS5wODEueWFya29uLmFn",
                "ZW50LmNvbW1vbi5BZ2VudENvbW1vbkF0dHJpYnV0ZXMifQooU2V0dGluZ3NH",
                "ZW5lcmFsRW5hYmxlU2VuZENyYXNoUmVwb3J0TGlzdBJRCgZldmVudHMYASAD",
                "KAsyQS5jb20ucDgxLnlhcmtvbi5hZ2VudC5ldmVudHMuU2V0dGluZ3NHZW5l",
                "cmFsRW5hYmxlU2VuZENyYXNoUmVwb3J0Qh8KG2NvbS5wODEueWFya29uLmFn",
                "ZW50LmV2ZW50c1ABYgZwcm90bzM="));
          // The imported AgentCommonReflection descriptor must resolve first because this
          // descriptor refers to it. The entry order makes the single message index 0 and the List
          // type index 1. "AgentCommon" and "Events" are the C# property names mapped to each
          // message's field.
          descriptor = pbr::FileDescriptor.FromGeneratedCode(descriptorData,
              new pbr::FileDescriptor[] { global::Com.EVBEZO.Yarkon.Agent.Common.AgentCommonReflection.Descriptor, },
              new pbr::GeneratedClrTypeInfo(null, null, new pbr::GeneratedClrTypeInfo[] {
            new pbr::GeneratedClrTypeInfo(typeof(global::Com.EVBEZO.Yarkon.Agent.Events.SettingsGeneralEnableSendCrashReport), global::Com.EVBEZO.Yarkon.Agent.Events.SettingsGeneralEnableSendCrashReport.Parser, new[]{ "AgentCommon" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Com.EVBEZO.Yarkon.Agent.Events.SettingsGeneralEnableSendCrashReportList), global::Com.EVBEZO.Yarkon.Agent.Events.SettingsGeneralEnableSendCrashReportList.Parser, new[]{ "Events" }, null, null, null, null)
          }));
        }
        #endregion

    }
}

#endregion Designer generated code
