namespace SwgNativeFlagsModel
{
    /// <summary>
    /// The backend feature flags that the SWG native module takes in its general profile: HTTP/2
    /// inspection and blocking of sites with an invalid certificate. The default has both off.
    /// </summary>
    public readonly struct NativeFlags
    {
        private readonly bool _enableHttp2;
        private readonly bool _blockInvalidCertificate;

        public NativeFlags(bool enableHttp2, bool blockInvalidCertificate)
        {
            _enableHttp2 = enableHttp2;
            _blockInvalidCertificate = blockInvalidCertificate;
        }

        public bool IsEnableHttp2() => _enableHttp2;

        public bool IsBlockInvalidCertificate() => _blockInvalidCertificate;
    }
}
