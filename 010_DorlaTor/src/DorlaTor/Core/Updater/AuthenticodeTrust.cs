using System;
using System.IO;
using DorlaTor.Core.Security;
using NLog;

namespace DorlaTor.Core.Updater;

/// <summary>
/// Authenticode checks of a downloaded package (WinVerifyTrust, as <see cref="FileIntegrityValidation"/>):
/// its binaries must carry a valid signature, and a binary that is run privileged must be signed by
/// the same publisher as the installed product binaries. Whatever cannot be verified is refused;
/// off Windows no file has a verified signer, so every check fails.
/// </summary>
public static class AuthenticodeTrust
{
    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

    /// <summary>
    /// Every .exe and .dll under the directory carries a valid signature, and there is at least one.
    /// </summary>
    public static bool AllPeBinariesTrusted(string directory)
    {
        int trusted = 0;
        foreach (var file in Directory.EnumerateFiles(directory, "*", SearchOption.AllDirectories))
        {
            var extension = Path.GetExtension(file);
            if (!extension.Equals(".exe", StringComparison.OrdinalIgnoreCase) && !extension.Equals(".dll", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            if (!FileIntegrityValidation.IsTrusted(file))
            {
                Logger.Error($"'{file}' failed Authenticode trust validation");
                return false;
            }

            trusted++;
        }

        if (trusted == 0)
        {
            Logger.Error($"No signed binary found in '{directory}'");
        }

        return trusted > 0;
    }

    /// <summary>
    /// The file carries a valid signature issued to the same name as the verified signature of one
    /// of the installed binaries.
    /// </summary>
    public static bool HasProductPublisher(string path, params string[] installedPaths)
    {
        var publisher = GetVerifiedPublisher(path);
        if (publisher == null)
        {
            Logger.Error($"'{path}' failed Authenticode trust validation");
            return false;
        }

        foreach (var installedPath in installedPaths)
        {
            if (string.Equals(GetVerifiedPublisher(installedPath), publisher, StringComparison.Ordinal))
            {
                return true;
            }
        }

        Logger.Error($"'{path}' is signed by '{publisher}', not by the publisher of {string.Join(", ", installedPaths)}");
        return false;
    }

    private static string GetVerifiedPublisher(string path)
    {
        try
        {
            var subject = OperatingSystem.IsWindows() ? ProcessSignature.GetVerifiedSignerSubject(path) : null;
            return subject == null ? null : FileIntegrityValidation.GetCommonName(subject);
        }
        catch (Exception ex)
        {
            Logger.Warn(ex, $"Signature of '{path}' cannot be verified");
            return null;
        }
    }
}
