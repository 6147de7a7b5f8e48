namespace DorlaTor.Core.Updater;

/// <summary>A file whose Authenticode signer must be the expected one before it is installed or run.</summary>
public class FileToValidate
{
    public string FileName { get; set; }

    public string CertificateHash { get; set; }

    /// <summary>The common name the signing certificate must be issued to.</summary>
    public string IssuedTo { get; set; }
}
