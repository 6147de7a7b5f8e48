/*
 * Builds and exposes the protobuf file descriptor for two message types:
 * SettingsNetworkDisableWifiSecurity and its list wrapper, SettingsNetworkDisableWifiSecurityList.
 * The static constructor decodes an embedded Base64 descriptor and links it to the
 * AgentCommonReflection descriptor that it depends on. It also maps each message to its CLR type,
 * parser and property names. Descriptor then returns that one shared instance for reflection
 * lookups.
 */
#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace Com.EVBEZO.Yarkon.Agent.Events {

  /// <summary>Holder for reflection information generated from settings_network_disable_wifi_security.proto</summary>
  public static class SettingsNetworkDisableWifiSecurityReflection {

    #region Descriptor
    /// <summary>
    /// The runtime runs the static constructor before this getter is first reached, so the returned
    /// descriptor has already been built when a caller reads it.
    /// </summary>
    public static pbr::FileDescriptor Descriptor {
      get { return descriptor; }
    }
    private static pbr::FileDescriptor descriptor;

    static SettingsNetworkDisableWifiSecurityReflection() {
      // The string pieces are joined into one Base64 text, and decoding it gives the serialized
      // descriptor bytes that FromGeneratedCode parses.
      byte[] descriptorData = global::System.Convert.FromBase64String(
          string.Concat(
            "CixzZXR0aW5nc19uZXR3b3JrX2Rpc2FibGVfd2lmaV9zZWN1cml0eS5wcm90",
            "bxIbY29tLnA4MS55YXJrb24uYWdlbnQuZXZlbnRzGhJhZ2VudF9jb21tb24u",
            "cHJvdG8ibgoiU2V0dGluZ3NOZXR3b3JrRGlzYWJsZVdpZmlTZWN1cml0eRJI",
            "CgxhZ2VudF9jb21tb24YASABKAsyMi5jb20ucDgxLnlhcmtvbi5hZ2VudC5j",
            "b21tb24uQWdlbnRDb21tb25BdHRyaWJ1dGVzInkKJlNldHRpbmdzTmV0d29y",
            "a0Rpc2FibGVXaWZpU2VjdXJpdHlMaXN0Ek8KBmV2ZW50cxgBIAMoCzI/LmNv",
            "bS5wODEueWFya29uLmFnZW50LmV2ZW50cy5TZXR0aW5nc05ldHdvcmtEaXNh",
            "YmxlV2lmaVNlY3VyaXR5Qh8KG2NvbS5wODEueWFya29uLmFnZW50LmV2ZW50",
            "c1ABYgZwcm90bzM="));
      // AgentCommonReflection.Descriptor is passed as a dependency so that field types declared
      // there can be resolved. The nested type infos match the descriptor's messages by position,
      // each giving a CLR type, a parser and property names (AgentCommon for the event, Events for
      // the list).
      descriptor = pbr::FileDescriptor.FromGeneratedCode(descriptorData,
          new pbr::FileDescriptor[] { global::Com.EVBEZO.Yarkon.Agent.Common.AgentCommonReflection.Descriptor, },
          new pbr::GeneratedClrTypeInfo(null, null, new pbr::GeneratedClrTypeInfo[] {
            new pbr::GeneratedClrTypeInfo(typeof(global::Com.EVBEZO.Yarkon.Agent.Events.SettingsNetworkDisableWifiSecurity), global::Com.EVBEZO.Yarkon.Agent.Events.SettingsNetworkDisableWifiSecurity.Parser, new[]{ "AgentCommon" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Com.EVBEZO.Yarkon.Agent.Events.SettingsNetworkDisableWifiSecurityList), global::Com.EVBEZO.Yarkon.Agent.Events.SettingsNetworkDisableWifiSecurityList.Parser, new[]{ "Events" }, null, null, null, null)
          }));
    }
    #endregion
  }
}

#endregion Designer generated code
