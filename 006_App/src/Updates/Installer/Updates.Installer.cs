/*
 * Supplies an update task with the set of installed file paths and the product's full name, both
 * read from the application's registry key. In repair mode the set is fixed to two executables;
 * otherwise the stored list is read once and cached.
 */
namespace Updates.Installer
{
  using System.Collections.Generic;
  using System.IO;
  using System.Linq;
  using DorlaTor.Core;
  using DorlaTor.Core.Updater;

  public class UpdaterFileTracker : UpdateTaskBase
  {
    private UpdaterParams updaterParams;

    private HashSet<string> installedFiles;

    public UpdaterFileTracker(UpdaterParams updaterParams)
    {
      this.updaterParams = updaterParams;
    }

    public UpdaterParams GetUpdaterParams()
    {
      return this.updaterParams;
    }

    public virtual IReadOnlySet<string> GetInstalledFiles()
    {
      // Repair builds a fresh set on each call and bypasses the cache.
      if (this.updaterParams.CallType == UpdaterCallType.Repair)
      {
        return new HashSet<string>(new string[]
        {
          DorlaTorProcess.UpdaterExePath,
          Path.Combine(DorlaTorProcess.ExeDir, "ProductInstaller.exe")
        });
      }
      if (this.installedFiles == null)
      {
        string str = (object) RegistryManager.GetValue(DorlaTorProcess.AppKeyName, "InstalledFiles") as string;
        // The stored value is pipe-separated, so "a.dll|b.exe" yields two entries; a null or
        // non-string value gives an empty set.
        this.installedFiles = str == null ? new HashSet<string>() : ((IEnumerable<string>) str.Split("|")).ToHashSet<string>();
      }
      return (IReadOnlySet<string>) this.installedFiles;
    }

    public virtual string ProductFullName
    {
      get
      {
        // Read on every access rather than cached; this is null when the value is not a string.
        return (object) RegistryManager.GetValue(DorlaTorProcess.AppKeyName, "ProductFullName") as string;
      }
    }
  }
}
