/*
 * Reports which file names an updater run must protect, and the product's full name, using the
 * run's UpdaterParams and the registry. For an uninstall the set is rebuilt on every call from the
 * updater and installer paths, plus content.zip when the DOWNGRADE=1 flag is present. For any
 * other call type the set is a '|'-separated registry value, read on the first call and cached.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using App.ProductInfo;
using DorlaTor.Core;
using DorlaTor.Core.Updater;

namespace UpdaterFiles;

public class InstallerUpdaterFileProvider : IProductInfo
{
    private UpdaterParams updaterParams;
    private HashSet<string> installedFiles;

    public InstallerUpdaterFileProvider(UpdaterParams updaterParams)
    {
        this.updaterParams = updaterParams;
    }

    public UpdaterParams GetUpdaterParams()
    {
        return updaterParams;
    }

    public virtual IReadOnlySet<string> GetProtectedNames()
    {
        if (updaterParams.CallType == UpdaterCallType.Uninstall)
        {
            var hashSet = new HashSet<string> (
            [
                DorlaTorProcess.UpdaterExePath,
                Path.Combine(DorlaTorProcess.ExeDir, "ProductInstaller.exe")
            ]);

            if (updaterParams.HasCallTypeFlag("DOWNGRADE=1"))
            {
                hashSet.Add(Path.Combine(DorlaTorProcess.ExeDir, "content.zip"));
            }
            return hashSet;
        }
        else
        {
            if (installedFiles == null)
            {
                var value = (string)RegistryManager.GetValue(DorlaTorProcess.AppKeyName, "InstalledFiles");
                // A missing value gives an empty set, which is cached too; "a|b|a" gives {a, b}.
                installedFiles = value?.Split('|').ToHashSet() ?? new HashSet<string>();
            }

            return installedFiles;
        }

    }

    public virtual string ProductFullName
    {
        get
        {
            return (string)RegistryManager.GetValue(DorlaTorProcess.AppKeyName, "ProductFullName");
        }
    }
}
