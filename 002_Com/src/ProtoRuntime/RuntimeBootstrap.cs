namespace ProtoRuntime {

  /// <summary>
  /// Stand-in for the protection runtime that the shipped build's obfuscator put at the head of
  /// these protobuf type initializers and constructors (ErrorVpnConnectionReflection,
  /// NetworkConnectSuccessReflection, AwakeRecoveryFailedReflection, MalwareReflection,
  /// DeviceRegisterFailedList, VpnConnectionList). That runtime is not part of the sources and
  /// nothing in them is hidden from it, so there is nothing to start: the call returns.
  /// </summary>
  public static class RuntimeBootstrap {
    public static void EnsureInitialized() {
    }
  }
}
