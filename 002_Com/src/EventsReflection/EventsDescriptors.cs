/*
 * Builds the protobuf file descriptor for the troubleshooting-failed event messages and exposes it
 * through Descriptor. The static constructor decodes an embedded base64 blob holding the
 * serialized file description. It links that description to the two dependency descriptors from
 * the common namespace. It also registers the CLR message types with their parsers and property
 * names, so the message classes can look up their MessageDescriptor by index.
 */
using pbr = global::Google.Protobuf.Reflection;

namespace Com.EVBEZO.Yarkon.Agent.Events;

/// <summary>
/// Holder for reflection information generated from support_support_run_troubleshooting_failed.proto
/// </summary>
public static class SupportSupportRunTroubleshootingFailedReflection
{
    #region Descriptor
    /// <summary>
    /// Set only by the static constructor, which the C# runtime runs before Descriptor is first
    /// read.
    /// </summary>
    private static pbr::FileDescriptor? descriptor;

    /// <summary>File descriptor for support_support_run_troubleshooting_failed.proto</summary>
    public static pbr::FileDescriptor Descriptor
    {
        get { return descriptor; }
    }

    static SupportSupportRunTroubleshootingFailedReflection()
    {
        // The chunks are concatenated before decoding, so the string pieces together form one
        // serialized descriptor and none is meaningful alone.
        byte[] descriptorData = global::System.Convert.FromBase64String(
            string.Concat(
                "CjBzdXBwb3J0X3N1cHBvcnRfcnVuX3Ryb3VibGVzaG9vdGluZ19mYWlsZWQu",
                "cHJvdG8SG2NvbS5wODEueWFya29uLmFnZW50LmV2ZW50cxoSYWdlbnRfY29t",
                "bW9uLnByb3RvGgtlcnJvci5wcm90byKlAQomU3VwcG9ydFN1cHBvcnRSdW5U",
                "cm91Ymxlc2hvb3RpbmdGYWlsZWQSSAoMYWdlbnRfY29tbW9uGAEgASgLMjIu",
                "Y29tLnA4MS55YXJrb24uYWdlbnQuY29tbW9uLkFnZW50Q29tbW9uQXR0cmli",
                "dXRlcxIxCgVlcnJvchgCIAEoCzIiLmNvbS5wODEueWFya29uLmFnZW50LmNv",
                "bW1vbi5FcnJvciKBAQoqU3VwcG9ydFN1cHBvcnRSdW5Ucm91Ymxlc2hvb3Rp",
                "bmdGYWlsZWRMaXN0ElMKBmV2ZW50cxgBIAMoCzJDLmNvbS5wODEueWFya29u",
                "LmFnZW50LmV2ZW50cy5TdXBwb3J0U3VwcG9ydFJ1blRyb3VibGVzaG9vdGlu",
                "Z0ZhaWxlZEIfChtjb20ucDgxLnlhcmtvbi5hZ2VudC5ldmVudHNQAWIGcHJv",
                "dG8z"));
        // The dependency array must list the descriptors of the files this one imports. The CLR
        // type infos are paired with message types by position: the first entry pairs with
        // MessageTypes[0] and the second with MessageTypes[1]. The name arrays must match the
        // generated property names for reflection to find them.
        descriptor = pbr::FileDescriptor.FromGeneratedCode(descriptorData,
            new pbr::FileDescriptor[] { global::Com.EVBEZO.Yarkon.Agent.Common.AgentCommonReflection.Descriptor, global::Com.EVBEZO.Yarkon.Agent.Common.ErrorReflection.Descriptor, },
            new pbr::GeneratedClrTypeInfo(null, null, new pbr::GeneratedClrTypeInfo[] {
            new pbr::GeneratedClrTypeInfo(typeof(global::Com.EVBEZO.Yarkon.Agent.Events.SupportSupportRunTroubleshootingFailed), global::Com.EVBEZO.Yarkon.Agent.Events.SupportSupportRunTroubleshootingFailed.Parser, new[]{ "AgentCommon", "Error" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Com.EVBEZO.Yarkon.Agent.Events.SupportSupportRunTroubleshootingFailedList), global::Com.EVBEZO.Yarkon.Agent.Events.SupportSupportRunTroubleshootingFailedList.Parser, new[]{ "Events" }, null, null, null, null)
        }));
    }
    #endregion
}
