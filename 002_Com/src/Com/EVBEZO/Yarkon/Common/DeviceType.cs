/*
 * Declares a device type enum with the same names and numbers as the agent one, yet a separate
 * type, so moving a value between them needs an explicit cast.
 */
#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace Com.EVBEZO.Yarkon.Common {

  #region Enums
  /// <summary>
  /// The DeviceType represents device type.
  /// </summary>
  public enum DeviceType {
    /// <summary>
    /// Unset fields read as zero here.
    /// </summary>
    [pbr::OriginalName("UNSPECIFIED_DEVICE_TYPE")] UnspecifiedDeviceType = 0,
    [pbr::OriginalName("TABLET")] Tablet = 1,
    [pbr::OriginalName("PHONE")] Phone = 2,
    [pbr::OriginalName("DESKTOP")] Desktop = 3,
  }

  #endregion

}

#endregion Designer generated code
