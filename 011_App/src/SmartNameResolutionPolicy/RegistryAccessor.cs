using Microsoft.Win32;
using Options;

namespace SmartNameResolutionPolicy
{
    /// <summary>
    /// Opens registry root keys for the policy code and closes them again.
    /// </summary>
    public class RegistryAccessor
    {
        private readonly RegistryRoot options;

        private RegistryKey rootKey;

        /// <summary>
        /// Null options open the roots in the registry view of the running process.
        /// </summary>
        public RegistryAccessor(RegistryRoot options)
        {
            this.options = options;
        }

        public RegistryKey OpenRootKey(RegistryHive hive)
        {
            rootKey = RegistryKey.OpenBaseKey(hive, RegistryView.Default);
            return rootKey;
        }

        public void Close()
        {
            rootKey?.Dispose();
            rootKey = null;
        }
    }
}
