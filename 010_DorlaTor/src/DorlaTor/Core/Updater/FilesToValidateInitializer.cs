using System;
using System.Collections.Generic;
using DorlaTor.Core.Security;

namespace DorlaTor.Core.Updater;

/// <summary>
/// The installed binaries whose signer an update must match: each record names the installed file
/// and the name its own verified signature is issued to (null when the installed file has none, so
/// no update can match it).
/// </summary>
public static class FilesToValidateInitializer
{
    public static List<FileToValidate> GetFilesToValidate()
    {
        var files = new List<FileToValidate>();
        foreach (var path in new[] { DorlaTorProcess.ServiceExePath, DorlaTorProcess.UpdaterExePath })
        {
            string subject = null;
            try
            {
                subject = OperatingSystem.IsWindows() ? ProcessSignature.GetVerifiedSignerSubject(path) : null;
            }
            catch (Exception)
            {
            }

            files.Add(new FileToValidate
            {
                FileName = path,
                IssuedTo = subject == null ? null : FileIntegrityValidation.GetCommonName(subject)
            });
        }

        return files;
    }
}
