#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using grpc = global::Grpc.Core;

namespace Com.EVBEZO.Yarkon.Agent.Events.Security.Events {
  /// <summary>
  /// Values 1 to 8 run without gaps; a C# enum can hold any int, so code switching on this type
  /// should keep a default branch for numbers not listed here.
  /// </summary>
  public enum FileSystemOperationType {
    [global::Google.Protobuf.Reflection.OriginalName("FILE_SYSTEM_OPERATION_TYPE_UNSPECIFIED")] Unspecified = 0,
    [global::Google.Protobuf.Reflection.OriginalName("FILE_SYSTEM_OPERATION_TYPE_CREATE")] Create = 1,
    [global::Google.Protobuf.Reflection.OriginalName("FILE_SYSTEM_OPERATION_TYPE_DELETE")] Delete = 2,
    [global::Google.Protobuf.Reflection.OriginalName("FILE_SYSTEM_OPERATION_TYPE_RENAME")] Rename = 3,
    [global::Google.Protobuf.Reflection.OriginalName("FILE_SYSTEM_OPERATION_TYPE_WRITE")] Write = 4,
    [global::Google.Protobuf.Reflection.OriginalName("FILE_SYSTEM_OPERATION_TYPE_READ")] Read = 5,
    [global::Google.Protobuf.Reflection.OriginalName("FILE_SYSTEM_OPERATION_TYPE_EXECUTE")] Execute = 6,
    [global::Google.Protobuf.Reflection.OriginalName("FILE_SYSTEM_OPERATION_TYPE_SET_ATTRIBUTES")] SetAttributes = 7,
    [global::Google.Protobuf.Reflection.OriginalName("FILE_SYSTEM_OPERATION_TYPE_SET_SECURITY")] SetSecurity = 8,
  }

  /// <summary>
  /// Only two handle operations are named, so a 0 here means the event did not say which of them
  /// occurred.
  /// </summary>
  public enum ProcessOperationType {
    [global::Google.Protobuf.Reflection.OriginalName("PROCESS_OPERATION_TYPE_UNSPECIFIED")] Unspecified = 0,
    [global::Google.Protobuf.Reflection.OriginalName("PROCESS_OPERATION_TYPE_HANDLE_CREATE")] HandleCreate = 1,
    [global::Google.Protobuf.Reflection.OriginalName("PROCESS_OPERATION_TYPE_HANDLE_DUPLICATE")] HandleDuplicate = 2,
  }

  /// <summary>
  /// Members 1 to 24 are contiguous and Other jumps to 99, leaving 25 to 98 unassigned. A new
  /// member can take a number in that gap without disturbing Other, whereas renumbering an existing
  /// member would make previously serialized data decode as a different operation.
  /// </summary>
  public enum RegistryOperationType {
    [global::Google.Protobuf.Reflection.OriginalName("REGISTRY_OPERATION_TYPE_UNSPECIFIED")] Unspecified = 0,
    [global::Google.Protobuf.Reflection.OriginalName("REGISTRY_OPERATION_TYPE_CREATE_KEY")] CreateKey = 1,
    [global::Google.Protobuf.Reflection.OriginalName("REGISTRY_OPERATION_TYPE_OPEN_KEY")] OpenKey = 2,
    [global::Google.Protobuf.Reflection.OriginalName("REGISTRY_OPERATION_TYPE_DELETE_KEY")] DeleteKey = 3,
    [global::Google.Protobuf.Reflection.OriginalName("REGISTRY_OPERATION_TYPE_RENAME_KEY")] RenameKey = 4,
    [global::Google.Protobuf.Reflection.OriginalName("REGISTRY_OPERATION_TYPE_SET_VALUE")] SetValue = 5,
    [global::Google.Protobuf.Reflection.OriginalName("REGISTRY_OPERATION_TYPE_DELETE_VALUE")] DeleteValue = 6,
    [global::Google.Protobuf.Reflection.OriginalName("REGISTRY_OPERATION_TYPE_QUERY_VALUE")] QueryValue = 7,
    [global::Google.Protobuf.Reflection.OriginalName("REGISTRY_OPERATION_TYPE_QUERY_MULTIPLE_VALUE")] QueryMultipleValue = 8,
    [global::Google.Protobuf.Reflection.OriginalName("REGISTRY_OPERATION_TYPE_ENUMERATE_KEY")] EnumerateKey = 9,
    [global::Google.Protobuf.Reflection.OriginalName("REGISTRY_OPERATION_TYPE_ENUMERATE_VALUE")] EnumerateValue = 10,
    [global::Google.Protobuf.Reflection.OriginalName("REGISTRY_OPERATION_TYPE_QUERY_KEY")] QueryKey = 11,
    [global::Google.Protobuf.Reflection.OriginalName("REGISTRY_OPERATION_TYPE_QUERY_KEY_NAME")] QueryKeyName = 12,
    [global::Google.Protobuf.Reflection.OriginalName("REGISTRY_OPERATION_TYPE_SET_INFORMATION_KEY")] SetInformationKey = 13,
    [global::Google.Protobuf.Reflection.OriginalName("REGISTRY_OPERATION_TYPE_QUERY_KEY_SECURITY")] QueryKeySecurity = 14,
    [global::Google.Protobuf.Reflection.OriginalName("REGISTRY_OPERATION_TYPE_SET_KEY_SECURITY")] SetKeySecurity = 15,
    [global::Google.Protobuf.Reflection.OriginalName("REGISTRY_OPERATION_TYPE_FLUSH_KEY")] FlushKey = 16,
    [global::Google.Protobuf.Reflection.OriginalName("REGISTRY_OPERATION_TYPE_LOAD_KEY")] LoadKey = 17,
    [global::Google.Protobuf.Reflection.OriginalName("REGISTRY_OPERATION_TYPE_UNLOAD_KEY")] UnloadKey = 18,
    [global::Google.Protobuf.Reflection.OriginalName("REGISTRY_OPERATION_TYPE_RESTORE_KEY")] RestoreKey = 19,
    [global::Google.Protobuf.Reflection.OriginalName("REGISTRY_OPERATION_TYPE_SAVE_KEY")] SaveKey = 20,
    [global::Google.Protobuf.Reflection.OriginalName("REGISTRY_OPERATION_TYPE_SAVE_MERGED_KEY")] SaveMergedKey = 21,
    [global::Google.Protobuf.Reflection.OriginalName("REGISTRY_OPERATION_TYPE_REPLACE_KEY")] ReplaceKey = 22,
    [global::Google.Protobuf.Reflection.OriginalName("REGISTRY_OPERATION_TYPE_KEY_HANDLE_CLOSE")] KeyHandleClose = 23,
    [global::Google.Protobuf.Reflection.OriginalName("REGISTRY_OPERATION_TYPE_KEY_CONTEXT_CLEANUP")] KeyContextCleanup = 24,
    /// <summary>
    /// Because Other sits apart at 99, a range check such as value &gt;= CreateKey &amp;&amp; value
    /// &lt;= KeyContextCleanup leaves it out.
    /// </summary>
    [global::Google.Protobuf.Reflection.OriginalName("REGISTRY_OPERATION_TYPE_OTHER")] Other = 99,
  }

  /// <summary>
  /// Since 0 is taken by Unspecified, None is 1 and every later member sits one above its place
  /// counted from None. For example, Sz is 2 and Qword is 12, so casting from a numbering that
  /// starts None at 0 would be off by one.
  /// </summary>
  public enum RegistryValueType {
    [global::Google.Protobuf.Reflection.OriginalName("REGISTRY_VALUE_TYPE_UNSPECIFIED")] Unspecified = 0,
    [global::Google.Protobuf.Reflection.OriginalName("REGISTRY_VALUE_TYPE_NONE")] None = 1,
    [global::Google.Protobuf.Reflection.OriginalName("REGISTRY_VALUE_TYPE_SZ")] Sz = 2,
    [global::Google.Protobuf.Reflection.OriginalName("REGISTRY_VALUE_TYPE_EXPAND_SZ")] ExpandSz = 3,
    [global::Google.Protobuf.Reflection.OriginalName("REGISTRY_VALUE_TYPE_BINARY")] Binary = 4,
    [global::Google.Protobuf.Reflection.OriginalName("REGISTRY_VALUE_TYPE_DWORD")] Dword = 5,
    [global::Google.Protobuf.Reflection.OriginalName("REGISTRY_VALUE_TYPE_DWORD_BIG_ENDIAN")] DwordBigEndian = 6,
    [global::Google.Protobuf.Reflection.OriginalName("REGISTRY_VALUE_TYPE_LINK")] Link = 7,
    [global::Google.Protobuf.Reflection.OriginalName("REGISTRY_VALUE_TYPE_MULTI_SZ")] MultiSz = 8,
    [global::Google.Protobuf.Reflection.OriginalName("REGISTRY_VALUE_TYPE_RESOURCE_LIST")] ResourceList = 9,
    [global::Google.Protobuf.Reflection.OriginalName("REGISTRY_VALUE_TYPE_FULL_RESOURCE_DESCRIPTOR")] FullResourceDescriptor = 10,
    [global::Google.Protobuf.Reflection.OriginalName("REGISTRY_VALUE_TYPE_RESOURCE_REQUIREMENTS_LIST")] ResourceRequirementsList = 11,
    [global::Google.Protobuf.Reflection.OriginalName("REGISTRY_VALUE_TYPE_QWORD")] Qword = 12,
    /// <summary>
    /// Numbers 13 to 98 are unassigned, so Other at 99 never collides with a value added after
    /// Qword.
    /// </summary>
    [global::Google.Protobuf.Reflection.OriginalName("REGISTRY_VALUE_TYPE_OTHER")] Other = 99,
  }

}
#endregion
