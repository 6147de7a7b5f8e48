/*
 * Builds and caches the protobuf file descriptor for the AwakeRecoveryFailed message so
 * reflection-based protobuf code can inspect its fields. The static constructor decodes an
 * embedded Base64 descriptor, links it to three imported descriptors, and registers the CLR type,
 * parser and property names; Descriptor then returns that cached object.
 */
#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace Com.EVBEZO.Yarkon.Agent.Events {
  /// <summary>Holder for reflection information generated from wake_recovery_failed.proto</summary>
  public static class AwakeRecoveryFailedReflection {
    #region Descriptor
    private static pbr::FileDescriptor descriptor;
    /// <summary>File descriptor for wake_recovery_failed.proto</summary>
    public static pbr::FileDescriptor Descriptor {
      // The static constructor runs before the first read, so this returns the descriptor it
      // built.
      get { return descriptor; }
    }
    static AwakeRecoveryFailedReflection() {
      global::ProtoRuntime.RuntimeBootstrap.EnsureInitialized();
      // The Base64 pieces are joined and decoded into the serialized descriptor bytes; malformed
      // text would throw FormatException here.
      byte[] descriptorData = global::System.Convert.FromBase64String(
          string.Concat(
            "Chthd2FrZV9yZWNvdmVyeV9mYWlsZWQucHJvdG8SG2NvbS5wODEueWFya29u",
            "LmFnZW50LmV2ZW50cxoSYWdlbnRfY29tbW9uLnByb3RvGg1uZXR3b3JrLnBy",
            "b3RvGhd2YWxpZGF0ZS92YWxpZGF0ZS5wcm90byLHAQoTQXdha2VSZWNvdmVy",
            "eUZhaWxlZBJSCgxhZ2VudF9jb21tb24YASABKAsyMi5jb20ucDgxLnlhcmtv",
            "bi5hZ2VudC5jb21tb24uQWdlbnRDb21tb25BdHRyaWJ1dGVzQgj6QgWKAQIQ",
            "ARI1CgduZXR3b3JrGAIgASgLMiQuY29tLnA4MS55YXJrb24uYWdlbnQuY29t",
            "bW9uLk5ldHdvcmsSJQoUcmVjb3ZlcnlfZmFpbGVkX2luZm8YAyABKAlCB/pC",
            "BHICEAFCHwobY29tLnA4MS55YXJrb24uYWdlbnQuZXZlbnRzUAFiBnByb3Rv",
            "Mw=="));
      // Reading each dependency's Descriptor initializes those holder classes first. The property
      // names map to the message's fields in declaration order.
      descriptor = pbr::FileDescriptor.FromGeneratedCode(descriptorData,
          new pbr::FileDescriptor[] { global::Com.EVBEZO.Yarkon.Agent.Common.AgentCommonReflection.Descriptor, global::Com.EVBEZO.Yarkon.Agent.Common.NetworkReflection.Descriptor, global::Validate.ValidateReflection.Descriptor, },
          new pbr::GeneratedClrTypeInfo(null, null, new pbr::GeneratedClrTypeInfo[] {
            new pbr::GeneratedClrTypeInfo(typeof(global::Com.EVBEZO.Yarkon.Agent.Events.AwakeRecoveryFailed), global::Com.EVBEZO.Yarkon.Agent.Events.AwakeRecoveryFailed.Parser, new[]{ "AgentCommon", "Network", "RecoveryFailedInfo" }, null, null, null, null)
          }));
    }
    #endregion
  }
}

#endregion Designer generated code
