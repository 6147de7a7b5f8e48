/*
 * Builds a Protocol Buffers file descriptor once, from an embedded base64-encoded serialized
 * descriptor, and exposes it through the static Descriptor property. The static constructor
 * decodes the bytes and declares no dependency descriptors. It binds the descriptor's single
 * message to the Network CLR type, its Parser, and the NetworkId and NetworkName properties.
 */
#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace Com.EVBEZO.Yarkon.Agent.Common {

  /// <summary>Holder for reflection information generated from network.proto</summary>
  public static class NetworkReflection {

    #region Descriptor
    /// <summary>File descriptor for network.proto</summary>
    public static pbr::FileDescriptor Descriptor {
      get { return descriptor; }
    }
    private static pbr::FileDescriptor descriptor;

    /// <summary>
    /// Runs before any static member is first used, so callers reading Descriptor always get the
    /// built descriptor rather than null.
    /// </summary>
    static NetworkReflection() {
      descriptor = pbr::FileDescriptor.FromGeneratedCode(global::System.Convert.FromBase64String(
          string.Concat(
            "Cg1uZXR3b3JrLnByb3RvEhtjb20ucDgxLnlhcmtvbi5hZ2VudC5jb21tb24i",
            "MwoHTmV0d29yaxISCgpuZXR3b3JrX2lkGAEgASgJEhQKDG5ldHdvcmtfbmFt",
            "ZRgCIAEoCUIfChtjb20ucDgxLnlhcmtvbi5hZ2VudC5jb21tb25QAWIGcHJv",
            "dG8z")), new pbr::FileDescriptor[] { },
          new pbr::GeneratedClrTypeInfo(null, null, new pbr::GeneratedClrTypeInfo[] {
            new pbr::GeneratedClrTypeInfo(typeof(global::Com.EVBEZO.Yarkon.Agent.Common.Network), global::Com.EVBEZO.Yarkon.Agent.Common.Network.Parser, new[]{ "NetworkId", "NetworkName" }, null, null, null, null)
          }));
    }
    #endregion

  }
}

#endregion Designer generated code
