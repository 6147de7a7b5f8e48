namespace DorlaTor.Core.Security
{
    /// <summary>
    /// Accepts a peer process whose executable carries a valid Authenticode signature by the same
    /// signer as this process's executable. Builds with DEBUG or LOCAL_DEV_BUILD accept every
    /// peer (IsBypassEnabled).
    /// </summary>
    public class ProcessVerifierWrapper : IProcessVerifier
    {
#if DEBUG || LOCAL_DEV_BUILD
        public static bool IsBypassEnabled => true;
#else
        public static bool IsBypassEnabled => false;
#endif

        public bool Verify(int processId)
        {
            if (IsBypassEnabled)
            {
                return true;
            }
            string ownSigner = ProcessSignature.GetVerifiedSignerSubject(System.Environment.ProcessId);
            return ownSigner != null && ownSigner == ProcessSignature.GetVerifiedSignerSubject(processId);
        }
    }
}
