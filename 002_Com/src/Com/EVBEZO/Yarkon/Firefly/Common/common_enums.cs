/*
 * Declares two protobuf enums that classify events and product families. Each member's
 * OriginalName attribute keeps its protobuf name, which Google.Protobuf uses in JSON and
 * reflection. Numbers rather than names go on the wire.
 */
#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace Com.EVBEZO.Yarkon.Firefly.Common {
  #region Enums
  /// <summary>
  ///event types
  /// </summary>
  public enum EventType {
    /// <summary>
    /// Zero is the proto3 default, so an event whose type was never set reads as Unspecified.
    /// </summary>
    [pbr::OriginalName("EVENT_TYPE_UNSPECIFIED")] Unspecified = 0,
    [pbr::OriginalName("CONNECTION")] Connection = 1,
    [pbr::OriginalName("SESSION")] Session = 2,
    [pbr::OriginalName("ALERT")] Alert = 3,
    [pbr::OriginalName("LOG")] Log = 4,
    [pbr::OriginalName("URL")] Url = 5,
    [pbr::OriginalName("FILE")] File = 6,
    [pbr::OriginalName("CONTROL")] Control = 7,
  }

  /// <summary>
  ///product family enum
  /// </summary>
  public enum ProductFamily {
    /// <summary>
    /// Zero doubles as the unset default here too.
    /// </summary>
    [pbr::OriginalName("PRODUCT_FAMILY_UNSPECIFIED")] Unspecified = 0,
    [pbr::OriginalName("THREAT_PREVENTION")] ThreatPrevention = 1,
    [pbr::OriginalName("NETWORK")] Network = 2,
    [pbr::OriginalName("ACCESS")] Access = 3,
  }

  #endregion

}
#endregion Designer generated code
