namespace DorlaTor.Core.Security
{
    /// <summary>
    /// Accepts a peer process whose executable carries a valid Authenticode signature by
    /// Microsoft (the logon UI that hosts the pre-logon credential provider).
    /// </summary>
    public class MicrosoftSignedProcessVerifier : IProcessVerifier
    {
        public bool Verify(int processId)
        {
            return ProcessSignature.GetVerifiedSignerSubject(processId)?.Contains("O=Microsoft Corporation") == true;
        }
    }
}
