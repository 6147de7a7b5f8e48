#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace Validate {

  /// <summary>
  /// JSON and text formats write the OriginalName text, so renaming a C# member leaves serialised
  /// data unchanged.
  /// </summary>
  public enum KnownRegex {
    /// <summary>
    /// unknown
    /// </summary>
    [pbr::OriginalName("UNKNOWN")] Unknown = 0,
    /// <summary>
    /// HTTP header name as defined by RFC 7230.
    /// </summary>
    [pbr::OriginalName("HTTP_HEADER_NAME")] HttpHeaderName = 1,
    /// <summary>
    /// HTTP header value as defined by RFC 7230.
    /// </summary>
    [pbr::OriginalName("HTTP_HEADER_VALUE")] HttpHeaderValue = 2,
  }

}

#endregion Designer generated code
