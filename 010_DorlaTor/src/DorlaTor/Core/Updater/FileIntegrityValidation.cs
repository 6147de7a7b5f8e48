using System;
using System.Collections.Generic;
using DorlaTor.Core.Security;

namespace DorlaTor.Core.Updater;

/// <summary>
/// Authenticode check of update files: the file must carry a valid signature (WinVerifyTrust)
/// whose signing certificate is issued to the expected name. Off Windows no file has a verified
/// signer, so every file is refused.
/// </summary>
public static class FileIntegrityValidation
{
    public static bool CertificateIsValid(FileToValidate file, out string error)
    {
        string subject;
        try
        {
            subject = OperatingSystem.IsWindows() ? ProcessSignature.GetVerifiedSignerSubject(file.FileName) : null;
        }
        catch (Exception ex)
        {
            error = $"Signature of '{file.FileName}' cannot be verified: {ex.Message}";
            return false;
        }

        if (subject == null)
        {
            error = $"'{file.FileName}' has no valid signature";
            return false;
        }

        var issuedTo = GetCommonName(subject);
        if (string.IsNullOrEmpty(file.IssuedTo) || !string.Equals(issuedTo, file.IssuedTo, StringComparison.Ordinal))
        {
            error = $"'{file.FileName}' is signed for '{issuedTo}', expected '{file.IssuedTo}'";
            return false;
        }

        error = null;
        return true;
    }

    /// <summary>
    /// Whether the file carries a valid signature, whoever signed it.
    /// </summary>
    public static bool IsTrusted(string path)
    {
        try
        {
            return OperatingSystem.IsWindows() && ProcessSignature.GetVerifiedSignerSubject(path) != null;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Checks the installed binaries (<see cref="FilesToValidateInitializer"/>): each must carry a
    /// valid signature issued to its recorded name. The failures are listed in <paramref name="error"/>.
    /// </summary>
    public static bool ValidateFiles(out string error)
    {
        var errors = new List<string>();
        foreach (var file in FilesToValidateInitializer.GetFilesToValidate())
        {
            if (!CertificateIsValid(file, out var fileError))
            {
                errors.Add(fileError);
            }
        }

        error = string.Join(Environment.NewLine, errors);
        return errors.Count == 0;
    }

    /// <summary>The CN of a certificate subject ("CN=name, O=..."), or the whole subject when it has none.</summary>
    internal static string GetCommonName(string subject)
    {
        foreach (var part in subject.Split(','))
        {
            var trimmed = part.Trim();
            if (trimmed.StartsWith("CN=", StringComparison.OrdinalIgnoreCase))
            {
                return trimmed.Substring(3).Trim('"');
            }
        }

        return subject;
    }
}
