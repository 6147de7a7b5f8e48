/*
 * Defines the HTTPS inspection action enum, whose OriginalName strings are bare words with no type
 * prefix, so Inspect has the text form INSPECT; 0 remains the unset Unspecified default.
 */
#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using grpc = global::Grpc.Core;

namespace Com.EVBEZO.Yarkon.Firefly.Common {
  public enum HTTPSInspectionAction {
    [global::Google.Protobuf.Reflection.OriginalName("UNSPECIFIED")] Unspecified = 0,
    [global::Google.Protobuf.Reflection.OriginalName("INSPECT")] Inspect = 1,
    [global::Google.Protobuf.Reflection.OriginalName("BYPASS")] Bypass = 2,
    [global::Google.Protobuf.Reflection.OriginalName("REJECT")] Reject = 3,
    [global::Google.Protobuf.Reflection.OriginalName("INSPECT_NO_DECRYPT")] InspectNoDecrypt = 4,
  }

}
#endregion
