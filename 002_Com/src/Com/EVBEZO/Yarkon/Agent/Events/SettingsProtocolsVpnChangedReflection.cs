/*
 * Builds the protobuf file descriptor for the SettingsProtocolsVpnChanged and
 * SettingsProtocolsVpnChangedList messages and exposes it through Descriptor. The static
 * constructor decodes the embedded bytes and passes them to FileDescriptor.FromGeneratedCode. That
 * call links each message class to its parser and its property names, so reflection-based protobuf
 * features can find the types. The built descriptor is cached in a static field and returned on
 * every later read.
 */
#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace Com.EVBEZO.Yarkon.Agent.Events {

  /// <summary>Holder for reflection information generated from settings_protocols_vpn_changed.proto</summary>
  public static class SettingsProtocolsVpnChangedReflection {

    #region Descriptor
    /// <summary>File descriptor for settings_protocols_vpn_changed.proto</summary>
    public static pbr::FileDescriptor Descriptor {
      // The runtime runs the static constructor before this getter is first used, so callers get
      // the built descriptor rather than null.
      get { return descriptor; }
    }
    /// <summary>
    /// Assigned only once, inside the static constructor.
    /// </summary>
    private static pbr::FileDescriptor descriptor;

    /// <summary>
    /// Runs once per application domain, on first use of this class.
    /// </summary>
    static SettingsProtocolsVpnChangedReflection() {
      // The Base64 pieces are joined into one string and decoded into the serialized descriptor
      // bytes.
      byte[] descriptorData = global::System.Convert.FromBase64String(
          string.Concat(
            "CiRzZXR0aW5nc19wcm90b2NvbHNfdnBuX2NoYW5nZWQucHJvdG8SG2NvbS5w",
            "ODEueWFya29uLmFnZW50LmV2ZW50cxoSYWdlbnRfY29tbW9uLnByb3RvItID",
            "ChtTZXR0aW5nc1Byb3RvY29sc1ZwbkNoYW5nZWQSSAoMYWdlbnRfY29tbW9u",
            "GAEgASgLMjIuY29tLnA4MS55YXJrb24uYWdlbnQuY29tbW9uLkFnZW50Q29t",
            "bW9uQXR0cmlidXRlcxJ8Ch9wcmV2aW91c192cG5fcHJvdG9jb2xfc2VsZWN0",
            "aW9uGAIgASgOMlMuY29tLnA4MS55YXJrb24uYWdlbnQuZXZlbnRzLlNldHRp",
            "bmdzUHJvdG9jb2xzVnBuQ2hhbmdlZC5TRVRUSU5HU19QUk9UT0NPTFNfT1BU",
            "SU9OUxJ8Ch9zZWxlY3RlZF92cG5fcHJvdG9jb2xfc2VsZWN0aW9uGAMgASgO",
            "MlMuY29tLnA4MS55YXJrb24uYWdlbnQuZXZlbnRzLlNldHRpbmdzUHJvdG9j",
            "b2xzVnBuQ2hhbmdlZC5TRVRUSU5HU19QUk9UT0NPTFNfT1BUSU9OUyJtChpT",
            "RVRUSU5HU19QUk9UT0NPTFNfT1BUSU9OUxIbChdVTkRFRklORURfUFJPVE9D",
            "T0xfVFlQRRAAEgsKB0RFRkFVTFQQARINCglXSVJFR1VBUkQQAhIJCgVJS0VW",
            "MhADEgsKB09QRU5WUE4QBCJrCh9TZXR0aW5nc1Byb3RvY29sc1ZwbkNoYW5n",
            "ZWRMaXN0EkgKBmV2ZW50cxgBIAMoCzI4LmNvbS5wODEueWFya29uLmFnZW50",
            "LmV2ZW50cy5TZXR0aW5nc1Byb3RvY29sc1ZwbkNoYW5nZWRCYwobY29tLnA4",
            "MS55YXJrb24uYWdlbnQuZXZlbnRzUAFaQmdpdGh1Yi5jb20vcGVyaW1ldGVy",
            "LTgxL3Byb3RvLWdvLXN0cnVjdHMvYWdlbnRzLXByb3RvL2FnZW50L2V2ZW50",
            "c2IGcHJvdG8z"));
      // The dependency array holds only AgentCommonReflection.Descriptor, and reading it runs that
      // class's static constructor first. The two leading nulls mean no file-level enums or
      // extensions. Each nested entry pairs a message class with its Parser and field property
      // names. The SettingsProtocolsVpnChanged entry also registers its nested
      // SETTINGS_PROTOCOLS_OPTIONS enum.
      descriptor = pbr::FileDescriptor.FromGeneratedCode(descriptorData,
          new pbr::FileDescriptor[] { global::Com.EVBEZO.Yarkon.Agent.Common.AgentCommonReflection.Descriptor, },
          new pbr::GeneratedClrTypeInfo(null, null, new pbr::GeneratedClrTypeInfo[] {
            new pbr::GeneratedClrTypeInfo(typeof(global::Com.EVBEZO.Yarkon.Agent.Events.SettingsProtocolsVpnChanged), global::Com.EVBEZO.Yarkon.Agent.Events.SettingsProtocolsVpnChanged.Parser, new[]{ "AgentCommon", "PreviousVpnProtocolSelection", "SelectedVpnProtocolSelection" }, null, new[]{ typeof(global::Com.EVBEZO.Yarkon.Agent.Events.SettingsProtocolsVpnChanged.Types.SETTINGS_PROTOCOLS_OPTIONS) }, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Com.EVBEZO.Yarkon.Agent.Events.SettingsProtocolsVpnChangedList), global::Com.EVBEZO.Yarkon.Agent.Events.SettingsProtocolsVpnChangedList.Parser, new[]{ "Events" }, null, null, null, null)
          }));
    }
    #endregion

  }
}

#endregion Designer generated code
