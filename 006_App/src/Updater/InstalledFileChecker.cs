/*
 * Reports which files count as installed and the product's full name, reading both from the
 * application's registry key. During an install call it returns a fixed pair of executables
 * instead.
 */
using DorlaTor.Core;
using DorlaTor.Core.Updater;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Updater
{
    public class InstalledFileChecker : UpdateCheckBase
    {
        private UpdaterParams _updaterParams;
        private HashSet<string> _installedFiles;

        public InstalledFileChecker(UpdaterParams updaterParams)
        {
            this._updaterParams = updaterParams;
        }

        public UpdaterParams GetUpdaterParams()
        {
            return this._updaterParams;
        }

        public virtual IReadOnlySet<string> GetInstalledFiles()
        {
            // The install branch builds a new set on every call and never fills the cache.
            if (_updaterParams.CallType == UpdaterCallType.Install)
            {
                return new HashSet<string> {
          DorlaTorProcess.UpdaterExePath,
          Path.Combine (DorlaTorProcess.ExeDir, "ProductInstaller.exe")
        };
            }
            // The registry is read once; later calls reuse the cached set.
            if (_installedFiles == null)
            {
                string installedFiles = (string)RegistryManager.GetValue(DorlaTorProcess.AppKeyName, "InstalledFiles");
                // A pipe-separated value such as "a.dll|b.exe" becomes {a.dll, b.exe}, and
                // duplicates collapse; a missing value gives an empty set.
                _installedFiles = installedFiles?.Split("|").ToHashSet() ?? new HashSet<string>();
            }
            return _installedFiles;
        }

        public virtual string ProductFullName
        {
            get {
                // Unlike the file set, this is read from the registry on every access.
                return (string)RegistryManager.GetValue(DorlaTorProcess.AppKeyName, "ProductFullName");
            }
        }
    }
}
