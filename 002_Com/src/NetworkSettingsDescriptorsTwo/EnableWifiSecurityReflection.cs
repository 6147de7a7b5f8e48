/*
 * Builds and exposes the protobuf file descriptor for SettingsNetworkEnableWifiSecurity and its
 * list wrapper, SettingsNetworkEnableWifiSecurityList. It follows the same pattern as the disable
 * variant: a static constructor decodes embedded Base64 descriptor bytes and resolves them against
 * the AgentCommonReflection descriptor. It then registers both message types with their parsers.
 * The Descriptor property returns the resulting instance, which is built once per application
 * domain.
 */
#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace Com.EVBEZO.Yarkon.Agent.Events {

  /// <summary>Holder for reflection information generated from settings_network_enable_wifi_security.proto</summary>
  public static class SettingsNetworkEnableWifiSecurityReflection {

    #region Descriptor
    /// <summary>
    /// Reading this property triggers the static constructor on first use, so the descriptor and
    /// everything it depends on is built lazily.
    /// </summary>
    public static pbr::FileDescriptor Descriptor {
      get { return descriptor; }
    }
    private static pbr::FileDescriptor descriptor;

    static SettingsNetworkEnableWifiSecurityReflection() {
      // The joined Base64 pieces decode to the serialized descriptor bytes. A malformed string
      // would throw here, which would make the whole class unusable.
      byte[] descriptorData = global::System.Convert.FromBase64String(
          string.Concat(
            "CitzZXR0aW5nc19uZXR3b3JrX2VuYWJsZV93aWZpX3NlY3VyaXR5LnByb3Rv",
            "Ehtjb20ucDgxLnlhcmtvbi5hZ2VudC5ldmVudHMaEmFnZW50X2NvbW1vbi5w",
            "cm90byJtCiFTZXR0aW5nc05ldHdvcmtFbmFibGVXaWZpU2VjdXJpdHkSSAoM",
            "YWdlbnRfY29tbW9uGAEgASgLMjIuY29tLnA4MS55YXJrb24uYWdlbnQuY29t",
            "bW9uLkFnZW50Q29tbW9uQXR0cmlidXRlcyJ3CiVTZXR0aW5nc05ldHdvcmtF",
            "bmFibGVXaWZpU2VjdXJpdHlMaXN0Ek4KBmV2ZW50cxgBIAMoCzI+LmNvbS5w",
            "ODEueWFya29uLmFnZW50LmV2ZW50cy5TZXR0aW5nc05ldHdvcmtFbmFibGVX",
            "aWZpU2VjdXJpdHlCHwobY29tLnA4MS55YXJrb24uYWdlbnQuZXZlbnRzUAFi",
            "BnByb3RvMw=="));
      // The two GeneratedClrTypeInfo entries must stay in the same order as the messages inside
      // the descriptor bytes: first the event, with property AgentCommon, then the list, with
      // property Events. The null arguments mean that no enums, oneofs or nested types are
      // registered.
      descriptor = pbr::FileDescriptor.FromGeneratedCode(descriptorData,
          new pbr::FileDescriptor[] { global::Com.EVBEZO.Yarkon.Agent.Common.AgentCommonReflection.Descriptor, },
          new pbr::GeneratedClrTypeInfo(null, null, new pbr::GeneratedClrTypeInfo[] {
            new pbr::GeneratedClrTypeInfo(typeof(global::Com.EVBEZO.Yarkon.Agent.Events.SettingsNetworkEnableWifiSecurity), global::Com.EVBEZO.Yarkon.Agent.Events.SettingsNetworkEnableWifiSecurity.Parser, new[]{ "AgentCommon" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Com.EVBEZO.Yarkon.Agent.Events.SettingsNetworkEnableWifiSecurityList), global::Com.EVBEZO.Yarkon.Agent.Events.SettingsNetworkEnableWifiSecurityList.Parser, new[]{ "Events" }, null, null, null, null)
          }));
    }
    #endregion
  }
}

#endregion Designer generated code
