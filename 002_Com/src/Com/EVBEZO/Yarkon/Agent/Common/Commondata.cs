/*
 * Declares the Protocol Buffers enums for an agent's device type and user permission level. Each
 * OriginalName keeps the proto name that JSON formatting and reflection use.
 */
#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace Com.EVBEZO.Yarkon.Agent.Common {

  #region Enums
  /// <summary>
  /// The DeviceType represents agent's device type.
  /// </summary>
  public enum DeviceType {
    /// <summary>
    /// The numbers are what goes on the wire, so renumbering breaks data already stored or sent.
    /// </summary>
    [pbr::OriginalName("UNSPECIFIED_DEVICE_TYPE")] UnspecifiedDeviceType = 0,
    [pbr::OriginalName("TABLET")] Tablet = 1,
    [pbr::OriginalName("PHONE")] Phone = 2,
    [pbr::OriginalName("DESKTOP")] Desktop = 3,
  }

  /// <summary>
  //// The UserType represents agent's user permission.
  /// </summary>
  public enum UserType {
    /// <summary>
    /// Zero is what an unset field reads as.
    /// </summary>
    [pbr::OriginalName("UNSPECIFIED_USER_TYPE")] UnspecifiedUserType = 0,
    [pbr::OriginalName("ADMIN")] Admin = 1,
    [pbr::OriginalName("MANAGER")] Manager = 2,
    [pbr::OriginalName("MEMBER")] Member = 3,
  }

  #endregion

}

#endregion Designer generated code
