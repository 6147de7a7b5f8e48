#pragma warning disable 1591, 0612, 3021
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace Com.EVBEZO.Yarkon.Common {

  /// <summary>Holder for reflection information generated from yarkon_common.proto</summary>
  public static class YarkonCommonReflection {

    #region Descriptor
    /// <summary>
    /// Assigned only by the static constructor, which the runtime runs before any static member is
    /// read, so callers never see null. If construction throws, every later access raises
    /// TypeInitializationException instead.
    /// </summary>
    private static pbr::FileDescriptor descriptor;
    public static pbr::FileDescriptor Descriptor {
      get { return descriptor; }
    }
    /// <summary>
    /// The dependency descriptors passed below are read as arguments first, which runs their own
    /// static initializers. They are therefore complete before this file's descriptor is
    /// cross-linked against them.
    /// </summary>
    static YarkonCommonReflection() {
      // The literal is split into chunks and joined with Concat before decoding; malformed Base64
      // would throw FormatException here and fail type initialization.
      byte[] descriptorData = global::System.Convert.FromBase64String(
          string.Concat(
            "ChN5YXJrb25fY29tbW9uLnByb3RvEhVjb20ucDgxLnlhcmtvbi5jb21tb24a",
            "H2dvb2dsZS9wcm90b2J1Zi90aW1lc3RhbXAucHJvdG8aH2dvb2dsZS9hcGkv",
            "ZmllbGRfYmVoYXZpb3IucHJvdG8aF3ZhbGlkYXRlL3ZhbGlkYXRlLnByb3Rv",
            "GhJjb21tb25fdHlwZXMucHJvdG8iyQIKEENvbW1vbkF0dHJpYnV0ZXMSJAoP",
            "dW5pcXVlX2V2ZW50X2lkGAEgASgJQgvgQQL6QgVyA7ABARI7CgpldmVudF90",
            "aW1lGAIgASgLMhouZ29vZ2xlLnByb3RvYnVmLlRpbWVzdGFtcEIL4EEC+kIF",
            "sgECCAESHQoJdGltZV96b25lGAMgASgJQgrgQQL6QgRyAhABEh8KC2Vudmly",
            "b25tZW50GAQgASgJQgrgQQL6QgRyAhABEkIKCHByb2R1Y2VyGAUgASgOMh8u",
            "Y29tLnA4MS55YXJrb24uY29tbW9uLlBST0RVQ0VSQg/gQQL6QgmCAQYYARgC",
            "GAMSEgoKZXZlbnRfdHlwZRgGIAEoCRI6Cg1wcm9kdWNlcl90eXBlGAcgASgO",
            "MiMuY29tLnA4MS55YXJrb24uY29tbW9uLlByb2R1Y2VyVHlwZSI6CgtZYXJr",
            "b25SZXBseRIrCgVlcnJvchgBIAEoCzIcLmNvbS5wODEueWFya29uLmNvbW1v",
            "bi5FcnJvciJGCg9ZYXJrb25SZXBseUxpc3QSMwoHcmVwbGllcxgBIAMoCzIi",
            "LmNvbS5wODEueWFya29uLmNvbW1vbi5ZYXJrb25SZXBseSIcCgtDbGllbnRF",
            "cnJvchINCgVlcnJvchgBIAEoCSIcCgtTZXJ2ZXJFcnJvchINCgVlcnJvchgB",
            "IAEoCSKhAQoFRXJyb3ISEQoJaGFzX2Vycm9yGAEgASgIEjoKDGNsaWVudF9l",
            "cnJvchgCIAEoCzIiLmNvbS5wODEueWFya29uLmNvbW1vbi5DbGllbnRFcnJv",
            "ckgAEjoKDHNlcnZlcl9lcnJvchgDIAEoCzIiLmNvbS5wODEueWFya29uLmNv",
            "bW1vbi5TZXJ2ZXJFcnJvckgAQg0KC2Vycm9yX3VuaW9uKlcKEVZQTl9QUk9U",
            "T0NPTF9UWVBFEhsKF1VOREVGSU5FRF9QUk9UT0NPTF9UWVBFEAASCQoFSVBT",
            "RUMQARINCglXSVJFR1VBUkQQAhILCgdPUEVOVlBOEAMqRQoIUFJPRFVDRVIS",
            "GAoUVU5TUEVDSUZJRURfUFJPRFVDRVIQABIJCgVBR0VOVBABEggKBENPUkUQ",
            "AhIKCgZXRUJfVUkQA0JXChVjb20ucDgxLnlhcmtvbi5jb21tb25QAVo8Z2l0",
            "aHViLmNvbS9wZXJpbWV0ZXItODEvcHJvdG8tZ28tc3RydWN0cy9jb21tb24t",
            "cHJvdG8vY29tbW9uYgZwcm90bzM="));
      // The enum array, the null extensions slot and the message array are matched to the
      // descriptor by position. Reordering entries, or the property-name arrays within them, would
      // bind fields to the wrong CLR properties. Error's extra "ErrorUnion" array names the oneof
      // that holds ClientError and ServerError; each message's Parser is what reflection uses to
      // read that type from bytes.
      descriptor = pbr::FileDescriptor.FromGeneratedCode(descriptorData,
          new pbr::FileDescriptor[] { global::Google.Protobuf.WellKnownTypes.TimestampReflection.Descriptor, global::Google.Api.FieldBehaviorReflection.Descriptor, global::Validate.ValidateReflection.Descriptor, global::Com.EVBEZO.Yarkon.Common.CommonTypesReflection.Descriptor, },
          new pbr::GeneratedClrTypeInfo(new[] {typeof(global::Com.EVBEZO.Yarkon.Common.VPN_PROTOCOL_TYPE), typeof(global::Com.EVBEZO.Yarkon.Common.PRODUCER), }, null, new pbr::GeneratedClrTypeInfo[] {
            new pbr::GeneratedClrTypeInfo(typeof(global::Com.EVBEZO.Yarkon.Common.CommonAttributes), global::Com.EVBEZO.Yarkon.Common.CommonAttributes.Parser, new[]{ "UniqueEventId", "EventTime", "TimeZone", "Environment", "Producer", "EventType", "ProducerType" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Com.EVBEZO.Yarkon.Common.YarkonReply), global::Com.EVBEZO.Yarkon.Common.YarkonReply.Parser, new[]{ "Error" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Com.EVBEZO.Yarkon.Common.YarkonReplyList), global::Com.EVBEZO.Yarkon.Common.YarkonReplyList.Parser, new[]{ "Replies" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Com.EVBEZO.Yarkon.Common.ClientError), global::Com.EVBEZO.Yarkon.Common.ClientError.Parser, new[]{ "Error" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Com.EVBEZO.Yarkon.Common.ServerError), global::Com.EVBEZO.Yarkon.Common.ServerError.Parser, new[]{ "Error" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Com.EVBEZO.Yarkon.Common.Error), global::Com.EVBEZO.Yarkon.Common.Error.Parser, new[]{ "HasError", "ClientError", "ServerError" }, new[]{ "ErrorUnion" }, null, null, null)
          }));
    }
    #endregion

  }
}

#endregion Designer generated code
