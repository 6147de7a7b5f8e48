namespace ConnectionParameters
{
    /// <summary>
    /// Base of the data-transfer objects (CredentialPair); it holds nothing of its own.
    /// </summary>
    internal class DtoBase
    {
    }
}
