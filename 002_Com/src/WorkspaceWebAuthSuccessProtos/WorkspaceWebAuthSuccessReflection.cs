/*
 * Builds the protobuf file descriptor for the WorkspaceWebAuthSuccess and
 * WorkspaceWebAuthSuccessList messages once per process, by decoding embedded descriptor bytes and
 * linking them to the agent common descriptor. Reflection over either message type depends on this
 * Descriptor.
 */
using pbr = global::Google.Protobuf.Reflection;

namespace Com.EVBEZO.Yarkon.Agent.Events {

  public static class WorkspaceWebAuthSuccessReflection {

    #region Descriptor
    /// <summary>
    /// Assigned only by the static constructor and read through Descriptor.
    /// </summary>
    private static pbr::FileDescriptor descriptor;
    public static pbr::FileDescriptor Descriptor {
      get { return descriptor; }
    }
    /// <summary>
    /// C# runs this before any static member is first used, so Descriptor is never read unset.
    /// </summary>
    static WorkspaceWebAuthSuccessReflection() {
      byte[] descriptorData = global::System.Convert.FromBase64String(
          string.Concat(
            "CiB3b3Jrc3BhY2Vfd2ViX2F1dGhfc3VjY2Vzcy5wcm90bxIbY29tLnA4MS55",
            "YXJrb24uYWdlbnQuZXZlbnRzGhJhZ2VudF9jb21tb24ucHJvdG8iYwoXV29y",
            "a3NwYWNlV2ViQXV0aFN1Y2Nlc3MSSAoMYWdlbnRfY29tbW9uGAEgASgLMjIu",
            "Y29tLnA4MS55YXJrb24uYWdlbnQuY29tbW9uLkFnZW50Q29tbW9uQXR0cmli",
            "dXRlcyJjChtXb3Jrc3BhY2VXZWJBdXRoU3VjY2Vzc0xpc3QSRAoGZXZlbnRz",
            "GAEgAygLMjQuY29tLnA4MS55YXJrb24uYWdlbnQuZXZlbnRzLldvcmtzcGFj",
            "ZVdlYkF1dGhTdWNjZXNzQh8KG2NvbS5wODEueWFya29uLmFnZW50LmV2ZW50",
            "c1ABYgZwcm90bzM="));
      // The two type entries follow the message order in the descriptor bytes. Each entry's names
      // array gives that message's properties in field order: AgentCommon for the single event and
      // Events for the list.
      descriptor = pbr::FileDescriptor.FromGeneratedCode(descriptorData,
          new pbr::FileDescriptor[] { global::Com.EVBEZO.Yarkon.Agent.Common.AgentCommonReflection.Descriptor, },
          new pbr::GeneratedClrTypeInfo(null, null, new pbr::GeneratedClrTypeInfo[] {
            new pbr::GeneratedClrTypeInfo(typeof(global::Com.EVBEZO.Yarkon.Agent.Events.WorkspaceWebAuthSuccess), global::Com.EVBEZO.Yarkon.Agent.Events.WorkspaceWebAuthSuccess.Parser, new[]{ "AgentCommon" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Com.EVBEZO.Yarkon.Agent.Events.WorkspaceWebAuthSuccessList), global::Com.EVBEZO.Yarkon.Agent.Events.WorkspaceWebAuthSuccessList.Parser, new[]{ "Events" }, null, null, null, null)
          }));
    }
    #endregion

  }
}
