#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace Com.EVBEZO.Yarkon.Common {
  #region Enums
  /// <summary>
  /// -- Determines the VPN protocol to be set for security components
  /// --
  /// </summary>
  public enum VPN_PROTOCOL_TYPE {
    /// <summary>
    /// An unset field reads as zero, so a message naming no protocol arrives as this value.
    /// </summary>
    [pbr::OriginalName("UNDEFINED_PROTOCOL_TYPE")] UndefinedProtocolType = 0,
    /// <summary>
    /// Peers exchange these numbers, not names; renumbering or reusing one breaks older senders and
    /// receivers.
    /// </summary>
    [pbr::OriginalName("IPSEC")] Ipsec = 1,
    [pbr::OriginalName("WIREGUARD")] Wireguard = 2,
    [pbr::OriginalName("OPENVPN")] Openvpn = 3,
  }

  /// <summary>
  /// * Used to classify the component requesting config/info.
  /// *
  /// *This might be used to deliver different/additional data points based on type.
  /// </summary>
  public enum ProducerType {
    [pbr::OriginalName("UNSPECIFIED_PRODUCER_TYPE")] UnspecifiedProducerType = 0,
    [pbr::OriginalName("YAEL")] Yael = 1,
    [pbr::OriginalName("YARKON_GATEWAY")] YarkonGateway = 2,
  }

  #endregion

}
#endregion Designer generated code
