namespace SwgNativeFlagsModel
{
    /// <summary>
    /// The backend feature flags the SWG module is configured with (HTTP/2, blocking of invalid
    /// certificates). Two values are equal when both flags are.
    /// </summary>
    public readonly record struct NativeFlags(bool EnableHttp2, bool BlockInvalidCertificate)
    {
        public bool IsEnableHttp2() => EnableHttp2;

        public bool IsBlockInvalidCertificate() => BlockInvalidCertificate;
    }
}
