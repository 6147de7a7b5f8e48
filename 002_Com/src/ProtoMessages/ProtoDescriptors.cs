#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace Com.EVBEZO.Yarkon.Agent.Common {

  /// <summary>Holder for reflection information generated from a proto file</summary>
  public static class MalwareReflection {

    #region Descriptor
    /// <summary>File descriptor for the proto file</summary>
    public static pbr::FileDescriptor Descriptor { get {
      // Returns the descriptor built once by the static constructor; that constructor runs before
      // this first access, so the value is never null here.
      return descriptor;
    } }
    private static pbr::FileDescriptor descriptor;

    /// <summary>
    /// Order matters: the protection runtime is started first, and the three dependency
    /// descriptors are passed in the order the embedded file declares its imports, so type
    /// references resolve when the file descriptor is built.
    /// </summary>
    static MalwareReflection() {
      global::ProtoRuntime.RuntimeBootstrap.EnsureInitialized();
      // The six property names must match the declared message fields in number and order, since
      // reflection maps them by position.
      descriptor = pbr::FileDescriptor.FromGeneratedCode(global::System.Convert.FromBase64String(
          string.Concat(

          "Cg1tYWx3YXJlLnByb3RvEhtjb20ucDgxLnlhcmtvbi5hZ2VudC5jb21tb24a",
          "H2dvb2dsZS9hcGkvZmllbGRfYmVoYXZpb3IucHJvdG8aF3ZhbGlkYXRlL3Zh",
          "bGlkYXRlLnByb3RvGhR1cmxfYXR0cmlidXRlcy5wcm90byLEAgoXTWFsd2Fy",
          "ZUNvbW1vbkF0dHJpYnV0ZXMSTAoOdXJsX2F0dHJpYnV0ZXMYASABKAsyKi5j",
          "b20ucDgxLnlhcmtvbi5hZ2VudC5jb21tb24uVXJsQXR0cmlidXRlc0II+kIF",
          "igECEAESKwoXc291cmNlX2FwcGxpY2F0aW9uX25hbWUYAiABKAlCCuBBAvpC",
          "BHICEAMSMAodc291cmNlX2FwcGxpY2F0aW9uX3Byb2Nlc3NfaWQYAyABKA1C",
          "CfpCBioEIABAARIxChJwYXlsb2FkX3NpemVfYnl0ZXMYBCABKANCFeBBAvpC",
          "DyINKP///////////wE4ABIqCgltaW1lX3R5cGUYBSABKAlCF/pCFHISMg1c",
          "dytcL1stKy5cd10r0AEBEh0KCWZpbGVfbmFtZRgGIAEoCUIK+kIHcgUQAdAB",
          "AUIfChtjb20ucDgxLnlhcmtvbi5hZ2VudC5jb21tb25QAWIGcHJvdG8z")),
          new pbr::FileDescriptor[] { global::Google.Api.FieldBehaviorReflection.Descriptor, global::Validate.ValidateReflection.Descriptor, global::Com.EVBEZO.Yarkon.Agent.Common.UrlAttributesReflection.Descriptor },
          new pbr::GeneratedClrTypeInfo(null, null, new pbr::GeneratedClrTypeInfo[] {
            new pbr::GeneratedClrTypeInfo(typeof(global::Com.EVBEZO.Yarkon.Agent.Common.MalwareCommonAttributes), global::Com.EVBEZO.Yarkon.Agent.Common.MalwareCommonAttributes.Parser, new[]{ "UrlAttributes", "SourceApplicationName", "SourceApplicationProcessId", "PayloadSizeBytes", "MimeType", "FileName" }, null, null, null, null)
          }));
    }
    #endregion
  }
}

#endregion Designer generated code
