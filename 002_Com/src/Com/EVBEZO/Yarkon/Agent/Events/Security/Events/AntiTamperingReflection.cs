#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace Com.EVBEZO.Yarkon.Agent.Events.Security.Events {

  /// <summary>Holder for reflection information generated from security/events/anti_tampering.proto</summary>
  public static partial class AntiTamperingReflection {

    #region Descriptor
    /// <summary>File descriptor for security/events/anti_tampering.proto</summary>
    public static pbr::FileDescriptor Descriptor {
      // Reading this property triggers the static constructor before the getter runs, so callers
      // get the built descriptor and never a null that is still pending. If construction threw,
      // each later access raises a TypeInitializationException rather than returning null.
      get { return descriptor; }
    }
    /// <summary>
    /// Assigned only inside the static constructor. The runtime runs that constructor once, with
    /// other threads blocked until it finishes, so the field needs no locking of its own.
    /// </summary>
    private static pbr::FileDescriptor descriptor;

    /// <summary>
    /// Runs before the first use of any static member of this class. Decoding happens first because
    /// FromGeneratedCode needs the finished byte array. Reading each dependency's Descriptor
    /// property inside the call runs that class's own static constructor first, so imported schema
    /// files are always built before this one.
    /// </summary>
    static AntiTamperingReflection() {
      // The fragments are joined into one base64 string before decoding, and the joined text must
      // stay byte-exact. Changing any fragment by hand corrupts the serialized schema: a malformed
      // string makes FromBase64String throw a FormatException, and bad bytes make descriptor
      // parsing fail. Either failure surfaces as a TypeInitializationException on first use of the
      // class, which makes the whole schema unusable.
      byte[] descriptorData = global::System.Convert.FromBase64String(
          string.Concat(
            "CiRzZWN1cml0eS9ldmVudHMvYW50aV90YW1wZXJpbmcucHJvdG8SK2NvbS5w",
            "ODEueWFya29uLmFnZW50LmV2ZW50cy5zZWN1cml0eS5ldmVudHMaEmV2ZW50",
            "X2NvbW1vbi5wcm90bxoSZmlsZV9kZXRhaWxzLnByb3RvGhd2YWxpZGF0ZS92",
            "YWxpZGF0ZS5wcm90bxofZ29vZ2xlL2FwaS9maWVsZF9iZWhhdmlvci5wcm90",
            "byJJCg5Qcm9jZXNzQ29udGV4dBIXCgpwcm9jZXNzX2lkGAEgASgNQgPgQQIS",
            "HgoRcGFyZW50X3Byb2Nlc3NfaWQYAiABKA1CA+BBAiKJAgoTQW50aVRhbXBl",
            "cmluZ1NvdXJjZRJhCg9wcm9jZXNzX2NvbnRleHQYASABKAsyOy5jb20ucDgx",
            "Lnlhcmtvbi5hZ2VudC5ldmVudHMuc2VjdXJpdHkuZXZlbnRzLlByb2Nlc3ND",
            "b250ZXh0QgvgQQL6QgWKAQIQARJLCgxwcm9jZXNzX2ZpbGUYAiABKAsyKC5j",
            "b20ucDgxLnlhcmtvbi5hZ2VudC5jb21tb24uRmlsZURldGFpbHNCC+BBAvpC",
            "BYoBAhABEkIKEGFwcGxpY2F0aW9uX2ZpbGUYAyABKAsyKC5jb20ucDgxLnlh",
            "cmtvbi5hZ2VudC5jb21tb24uRmlsZURldGFpbHMi2gEKE0ZpbGVTeXN0ZW1P",
            "cGVyYXRpb24SZgoJb3BlcmF0aW9uGAEgASgOMkQuY29tLnA4MS55YXJrb24u",
            "YWdlbnQuZXZlbnRzLnNlY3VyaXR5LmV2ZW50cy5GaWxlU3lzdGVtT3BlcmF0",
            "aW9uVHlwZUIN4EEC+kIHggEEEAEgABIdCglmaWxlX3BhdGgYAiABKAlCCuBB",
            "AvpCBHICEAESHQoJZmlsZV9uYW1lGAMgASgJQgrgQQL6QgRyAhABEh0KEHJl",
            "cXVlc3RlZF9hY2Nlc3MYBCABKA1CA+BBAiLRAQoQUHJvY2Vzc09wZXJhdGlv",
            "bhJjCglvcGVyYXRpb24YASABKA4yQS5jb20ucDgxLnlhcmtvbi5hZ2VudC5l",
            "dmVudHMuc2VjdXJpdHkuZXZlbnRzLlByb2Nlc3NPcGVyYXRpb25UeXBlQg3g",
            "QQL6QgeCAQQQASAAEhcKCnByb2Nlc3NfaWQYAiABKA1CA+BBAhIgCgxwcm9j",
            "ZXNzX3BhdGgYAyABKAlCCuBBAvpCBHICEAESHQoQcmVxdWVzdGVkX2FjY2Vz",
            "cxgEIAEoDUID4EECIs0FChFSZWdpc3RyeU9wZXJhdGlvbhJkCglvcGVyYXRp",
            "b24YASABKA4yQi5jb20ucDgxLnlhcmtvbi5hZ2VudC5ldmVudHMuc2VjdXJp",
            "dHkuZXZlbnRzLlJlZ2lzdHJ5T3BlcmF0aW9uVHlwZUIN4EEC+kIHggEEEAEg",
            "ABIcCghrZXlfcGF0aBgCIAEoCUIK4EEC+kIEcgIQARIXCgp2YWx1ZV9uYW1l",
            "GAMgASgJSACIAQESYQoKdmFsdWVfdHlwZRgEIAEoDjI+LmNvbS5wODEueWFy",
            "a29uLmFnZW50LmV2ZW50cy5zZWN1cml0eS5ldmVudHMuUmVnaXN0cnlWYWx1",
            "ZVR5cGVCCPpCBYIBAhABSAGIAQESHAoPdmFsdWVfZGF0YV9zaXplGAUgASgE",
            "SAKIAQESHQoQcmVxdWVzdGVkX2FjY2VzcxgGIAEoDUgDiAEBEhkKDG5ld19r",
            "ZXlfbmFtZRgHIAEoCUgEiAEBEhsKDmhpdmVfZmlsZV9wYXRoGAggASgJSAWI",
            "AQESIQoUc2VjdXJpdHlfaW5mb3JtYXRpb24YCSABKA1IBogBARImChlrZXlf",
            "c2V0X2luZm9ybWF0aW9uX2NsYXNzGAogASgNSAeIAQESIAoTbmF0aXZlX25v",
            "dGlmeV9jbGFzcxgLIAEoDUID4EECEh4KEW5hdGl2ZV92YWx1ZV90eXBlGAwg",
            "ASgNSAiIAQFCDQoLX3ZhbHVlX25hbWVCDQoLX3ZhbHVlX3R5cGVCEgoQX3Zh",
            "bHVlX2RhdGFfc2l6ZUITChFfcmVxdWVzdGVkX2FjY2Vzc0IPCg1fbmV3X2tl",
            "eV9uYW1lQhEKD19oaXZlX2ZpbGVfcGF0aEIXChVfc2VjdXJpdHlfaW5mb3Jt",
            "YXRpb25CHAoaX2tleV9zZXRfaW5mb3JtYXRpb25fY2xhc3NCFAoSX25hdGl2",
            "ZV92YWx1ZV90eXBlIsgEChJBbnRpVGFtcGVyaW5nRXZlbnQSQgoGYWN0aW9u",
            "GAEgASgOMiMuY29tLnA4MS55YXJrb24uY29tbW9uLkNvbW1vbkFjdGlvbkIN",
            "4EEC+kIHggEEEAEgABJdCgZzb3VyY2UYAiABKAsyQC5jb20ucDgxLnlhcmtv",
            "bi5hZ2VudC5ldmVudHMuc2VjdXJpdHkuZXZlbnRzLkFudGlUYW1wZXJpbmdT",
            "b3VyY2VCC+BBAvpCBYoBAhABEkMKCG1ldGFkYXRhGAMgASgLMiQuY29tLnA4",
            "MS55YXJrb24uY29tbW9uLkV2ZW50TWV0YWRhdGFCC+BBAvpCBYoBAhABEhsK",
            "E2dlbmVyYWxfaW5mb3JtYXRpb24YBCABKAkSYQoVZmlsZV9zeXN0ZW1fb3Bl",
            "cmF0aW9uGAUgASgLMkAuY29tLnA4MS55YXJrb24uYWdlbnQuZXZlbnRzLnNl",
            "Y3VyaXR5LmV2ZW50cy5GaWxlU3lzdGVtT3BlcmF0aW9uSAASWgoRcHJvY2Vz",
            "c19vcGVyYXRpb24YBiABKAsyPS5jb20ucDgxLnlhcmtvbi5hZ2VudC5ldmVu",
            "dHMuc2VjdXJpdHkuZXZlbnRzLlByb2Nlc3NPcGVyYXRpb25IABJcChJyZWdp",
            "c3RyeV9vcGVyYXRpb24YByABKAsyPi5jb20ucDgxLnlhcmtvbi5hZ2VudC5l",
            "dmVudHMuc2VjdXJpdHkuZXZlbnRzLlJlZ2lzdHJ5T3BlcmF0aW9uSABCEAoJ",
            "b3BlcmF0aW9uEgP4QgEqiQMKF0ZpbGVTeXN0ZW1PcGVyYXRpb25UeXBlEioK",
            "JkZJTEVfU1lTVEVNX09QRVJBVElPTl9UWVBFX1VOU1BFQ0lGSUVEEAASJQoh",
            "RklMRV9TWVNURU1fT1BFUkFUSU9OX1RZUEVfQ1JFQVRFEAESJQohRklMRV9T",
            "WVNURU1fT1BFUkFUSU9OX1RZUEVfREVMRVRFEAISJQohRklMRV9TWVNURU1f",
            "T1BFUkFUSU9OX1RZUEVfUkVOQU1FEAMSJAogRklMRV9TWVNURU1fT1BFUkFU",
            "SU9OX1RZUEVfV1JJVEUQBBIjCh9GSUxFX1NZU1RFTV9PUEVSQVRJT05fVFlQ",
            "RV9SRUFEEAUSJgoiRklMRV9TWVNURU1fT1BFUkFUSU9OX1RZUEVfRVhFQ1VU",
            "RRAGEi0KKUZJTEVfU1lTVEVNX09QRVJBVElPTl9UWVBFX1NFVF9BVFRSSUJV",
            "VEVTEAcSKwonRklMRV9TWVNURU1fT1BFUkFUSU9OX1RZUEVfU0VUX1NFQ1VS",
            "SVRZEAgqlQEKFFByb2Nlc3NPcGVyYXRpb25UeXBlEiYKIlBST0NFU1NfT1BF",
            "UkFUSU9OX1RZUEVfVU5TUEVDSUZJRUQQABIoCiRQUk9DRVNTX09QRVJBVElP",
            "Tl9UWVBFX0hBTkRMRV9DUkVBVEUQARIrCidQUk9DRVNTX09QRVJBVElPTl9U",
            "WVBFX0hBTkRMRV9EVVBMSUNBVEUQAirgCAoVUmVnaXN0cnlPcGVyYXRpb25U",
            "eXBlEicKI1JFR0lTVFJZX09QRVJBVElPTl9UWVBFX1VOU1BFQ0lGSUVEEAAS",
            "JgoiUkVHSVNUUllfT1BFUkFUSU9OX1RZUEVfQ1JFQVRFX0tFWRABEiQKIFJF",
            "R0lTVFJZX09QRVJBVElPTl9UWVBFX09QRU5fS0VZEAISJgoiUkVHSVNUUllf",
            "T1BFUkFUSU9OX1RZUEVfREVMRVRFX0tFWRADEiYKIlJFR0lTVFJZX09QRVJB",
            "VElPTl9UWVBFX1JFTkFNRV9LRVkQBBIlCiFSRUdJU1RSWV9PUEVSQVRJT05f",
            "VFlQRV9TRVRfVkFMVUUQBRIoCiRSRUdJU1RSWV9PUEVSQVRJT05fVFlQRV9E",
            "RUxFVEVfVkFMVUUQBhInCiNSRUdJU1RSWV9PUEVSQVRJT05fVFlQRV9RVUVS",
            "WV9WQUxVRRAHEjAKLFJFR0lTVFJZX09QRVJBVElPTl9UWVBFX1FVRVJZX01V",
            "TFRJUExFX1ZBTFVFEAgSKQolUkVHSVNUUllfT1BFUkFUSU9OX1RZUEVfRU5V",
            "TUVSQVRFX0tFWRAJEisKJ1JFR0lTVFJZX09QRVJBVElPTl9UWVBFX0VOVU1F",
            "UkFURV9WQUxVRRAKEiUKIVJFR0lTVFJZX09QRVJBVElPTl9UWVBFX1FVRVJZ",
            "X0tFWRALEioKJlJFR0lTVFJZX09QRVJBVElPTl9UWVBFX1FVRVJZX0tFWV9O",
            "QU1FEAwSLworUkVHSVNUUllfT1BFUkFUSU9OX1RZUEVfU0VUX0lORk9STUFU",
            "SU9OX0tFWRANEi4KKlJFR0lTVFJZX09QRVJBVElPTl9UWVBFX1FVRVJZX0tF",
            "WV9TRUNVUklUWRAOEiwKKFJFR0lTVFJZX09QRVJBVElPTl9UWVBFX1NFVF9L",
            "RVlfU0VDVVJJVFkQDxIlCiFSRUdJU1RSWV9PUEVSQVRJT05fVFlQRV9GTFVT",
            "SF9LRVkQEBIkCiBSRUdJU1RSWV9PUEVSQVRJT05fVFlQRV9MT0FEX0tFWRAR",
            "EiYKIlJFR0lTVFJZX09QRVJBVElPTl9UWVBFX1VOTE9BRF9LRVkQEhInCiNS",
            "RUdJU1RSWV9PUEVSQVRJT05fVFlQRV9SRVNUT1JFX0tFWRATEiQKIFJFR0lT",
            "VFJZX09QRVJBVElPTl9UWVBFX1NBVkVfS0VZEBQSKwonUkVHSVNUUllfT1BF",
            "UkFUSU9OX1RZUEVfU0FWRV9NRVJHRURfS0VZEBUSJwojUkVHSVNUUllfT1BF",
            "UkFUSU9OX1RZUEVfUkVQTEFDRV9LRVkQFhIsCihSRUdJU1RSWV9PUEVSQVRJ",
            "T05fVFlQRV9LRVlfSEFORExFX0NMT1NFEBcSLworUkVHSVNUUllfT1BFUkFU",
            "SU9OX1RZUEVfS0VZX0NPTlRFWFRfQ0xFQU5VUBAYEiEKHVJFR0lTVFJZX09Q",
            "RVJBVElPTl9UWVBFX09USEVSEGMqiQQKEVJlZ2lzdHJ5VmFsdWVUeXBlEiMK",
            "H1JFR0lTVFJZX1ZBTFVFX1RZUEVfVU5TUEVDSUZJRUQQABIcChhSRUdJU1RS",
            "WV9WQUxVRV9UWVBFX05PTkUQARIaChZSRUdJU1RSWV9WQUxVRV9UWVBFX1Na",
            "EAISIQodUkVHSVNUUllfVkFMVUVfVFlQRV9FWFBBTkRfU1oQAxIeChpSRUdJ",
            "U1RSWV9WQUxVRV9UWVBFX0JJTkFSWRAEEh0KGVJFR0lTVFJZX1ZBTFVFX1RZ",
            "UEVfRFdPUkQQBRIoCiRSRUdJU1RSWV9WQUxVRV9UWVBFX0RXT1JEX0JJR19F",
            "TkRJQU4QBhIcChhSRUdJU1RSWV9WQUxVRV9UWVBFX0xJTksQBxIgChxSRUdJ",
            "U1RSWV9WQUxVRV9UWVBFX01VTFRJX1NaEAgSJQohUkVHSVNUUllfVkFMVUVf",
            "VFlQRV9SRVNPVVJDRV9MSVNUEAkSMAosUkVHSVNUUllfVkFMVUVfVFlQRV9G",
            "VUxMX1JFU09VUkNFX0RFU0NSSVBUT1IQChIyCi5SRUdJU1RSWV9WQUxVRV9U",
            "WVBFX1JFU09VUkNFX1JFUVVJUkVNRU5UU19MSVNUEAsSHQoZUkVHSVNUUllf",
            "VkFMVUVfVFlQRV9RV09SRBAMEh0KGVJFR0lTVFJZX1ZBTFVFX1RZUEVfT1RI",
            "RVIQY0JWUAFaUmdpdGh1Yi5jb20vcGVyaW1ldGVyLTgxL3Byb3RvLWdvLXN0",
            "cnVjdHMvYWdlbnRzLXByb3RvL2FnZW50L2V2ZW50cy9zZWN1cml0eS9ldmVu",
            "dHNiBnByb3RvMw=="));
      descriptor = pbr::FileDescriptor.FromGeneratedCode(descriptorData,
          new pbr::FileDescriptor[] { global::Com.EVBEZO.Yarkon.Common.EventCommonReflection.Descriptor, global::Com.EVBEZO.Yarkon.Agent.Common.FileDetailsReflection.Descriptor, global::Validate.ValidateReflection.Descriptor, global::Google.Api.FieldBehaviorReflection.Descriptor, },
          new pbr::GeneratedClrTypeInfo(new[] {typeof(global::Com.EVBEZO.Yarkon.Agent.Events.Security.Events.FileSystemOperationType), typeof(global::Com.EVBEZO.Yarkon.Agent.Events.Security.Events.ProcessOperationType), typeof(global::Com.EVBEZO.Yarkon.Agent.Events.Security.Events.RegistryOperationType), typeof(global::Com.EVBEZO.Yarkon.Agent.Events.Security.Events.RegistryValueType), }, null, new pbr::GeneratedClrTypeInfo[] {
            new pbr::GeneratedClrTypeInfo(typeof(global::Com.EVBEZO.Yarkon.Agent.Events.Security.Events.ProcessContext), global::Com.EVBEZO.Yarkon.Agent.Events.Security.Events.ProcessContext.Parser, new[]{ "ProcessId", "ParentProcessId" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Com.EVBEZO.Yarkon.Agent.Events.Security.Events.AntiTamperingSource), global::Com.EVBEZO.Yarkon.Agent.Events.Security.Events.AntiTamperingSource.Parser, new[]{ "ProcessContext", "ProcessFile", "ApplicationFile" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Com.EVBEZO.Yarkon.Agent.Events.Security.Events.FileSystemOperation), global::Com.EVBEZO.Yarkon.Agent.Events.Security.Events.FileSystemOperation.Parser, new[]{ "Operation", "FilePath", "FileName", "RequestedAccess" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Com.EVBEZO.Yarkon.Agent.Events.Security.Events.ProcessOperation), global::Com.EVBEZO.Yarkon.Agent.Events.Security.Events.ProcessOperation.Parser, new[]{ "Operation", "ProcessId", "ProcessPath", "RequestedAccess" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Com.EVBEZO.Yarkon.Agent.Events.Security.Events.RegistryOperation), global::Com.EVBEZO.Yarkon.Agent.Events.Security.Events.RegistryOperation.Parser, new[]{ "Operation", "KeyPath", "ValueName", "ValueType", "ValueDataSize", "RequestedAccess", "NewKeyName", "HiveFilePath", "SecurityInformation", "KeySetInformationClass", "NativeNotifyClass", "NativeValueType" }, new[]{ "ValueName", "ValueType", "ValueDataSize", "RequestedAccess", "NewKeyName", "HiveFilePath", "SecurityInformation", "KeySetInformationClass", "NativeValueType" }, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Com.EVBEZO.Yarkon.Agent.Events.Security.Events.AntiTamperingEvent), global::Com.EVBEZO.Yarkon.Agent.Events.Security.Events.AntiTamperingEvent.Parser, new[]{ "Action", "Source", "Metadata", "GeneralInformation", "FileSystemOperation", "ProcessOperation", "RegistryOperation" }, new[]{ "Operation" }, null, null, null)
          }));
    }
    #endregion

  }
}

#endregion Designer generated code
