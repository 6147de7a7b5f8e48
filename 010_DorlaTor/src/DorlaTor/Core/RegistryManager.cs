/*
 * Wraps access to the local machine registry hive in its 64-bit view, and each method works on a
 * sub-key path relative to that hive. Reading, setting or deleting a value under a missing sub-key
 * raises ArgumentException that carries the key path. DoesKeyExist and CanWriteKeyAndValue report
 * a missing key as false instead. Only CreateKeyAndSetValue creates keys; DorlaTorProcess uses
 * these methods for its installation, port and workspace values.
 */
using Microsoft.Win32;
using System;

namespace DorlaTor.Core
{
    public static class RegistryManager
    {
        /// <summary>
        /// Opens the key read-only and returns false for a missing key; exceptions from opening it
        /// propagate.
        /// </summary>
        public static bool DoesKeyExist(string keyName)
        {
            using (RegistryKey localKey = OpenLocalMachineKey())
            {
                using (RegistryKey key = localKey.OpenSubKey(keyName))
                {
                    return key != null;
                }
            }
        }

        /// <summary>
        /// Returns null for a missing value under an existing key, but throws ArgumentException for
        /// a missing key, so callers can tell the two apart.
        /// </summary>
        public static Object GetValue(string keyName, string valueName)
        {
            using (RegistryKey localKey = OpenLocalMachineKey())
            {
                using (RegistryKey key = localKey.OpenSubKey(keyName))
                {
                    if (key != null)
                    {
                        return key.GetValue(valueName);
                    }

                    throw new ArgumentException(keyName);
                }
            }
        }

        public static bool ValueExists(string keyName, string valueName)
        {
            // Passes GetValue's ArgumentException for a missing key on to the caller instead of
            // returning false.
            return GetValue(keyName, valueName) != null;
        }

        /// <summary>
        /// For an absent value it returns null with RegistryValueKind.None, without querying the
        /// kind.
        /// </summary>
        public static (Object value, RegistryValueKind kind) GetValueWithKind(string keyName, string valueName)
        {
            using (RegistryKey localKey = OpenLocalMachineKey())
            using (RegistryKey key = localKey.OpenSubKey(keyName))
            {
                if (key == null)
                {
                    throw new ArgumentException(keyName);
                }

                var value = key.GetValue(valueName);

                if (value == null)
                {
                    return (null, RegistryValueKind.None);
                }

                return (value, key.GetValueKind(valueName));
            }
        }

        /// <summary>
        /// Opens the key writable; a missing key is not created and raises ArgumentException.
        /// </summary>
        public static void SetValue(string keyName, string valueName, Object value)
        {
            using (RegistryKey localKey = OpenLocalMachineKey())
            {
                using (RegistryKey key = localKey.OpenSubKey(keyName, true))
                {
                    if (key == null)
                    {
                        throw new ArgumentException(keyName);
                    }

                    key.SetValue(valueName, value);
                }
            }
        }

        public static void CreateKeyAndSetValue(string keyName, string valueName, Object value)
        {
            using (RegistryKey localKey = OpenLocalMachineKey())
            {
                // Creates the key, along with any missing parent keys, only when it cannot be
                // opened for writing; CreateSubKey returns it writable.
                using (RegistryKey key = localKey.OpenSubKey(keyName, true) ?? localKey.CreateSubKey(keyName))
                {
                    if (key == null)
                    {
                        throw new ArgumentException(keyName);
                    }

                    key.SetValue(valueName, value);
                }
            }
        }

        public static void DeleteValue(string keyName, string valueName)
        {
            using (RegistryKey localKey = OpenLocalMachineKey())
            {
                using (RegistryKey key = localKey.OpenSubKey(keyName, true))
                {
                    if (key == null)
                    {
                        throw new ArgumentException(keyName);
                    }

                    // throwOnMissingValue is false, so an absent value is silently ignored.
                    key.DeleteValue(valueName, false);
                }
            }
        }

        public static void DeleteSubKeyTree(string keyName)
        {
            using (RegistryKey localKey = OpenLocalMachineKey())
            {
                // Passing false makes deleting a missing key a no-op.
                localKey.DeleteSubKeyTree(keyName, false);
            }
        }

        /// <summary>
        /// Probes write access by writing and then deleting a value named "test"; any existing
        /// value of that name is overwritten and removed.
        /// </summary>
        public static bool CanWriteKeyAndValue(string keyName)
        {
            using (RegistryKey localKey = OpenLocalMachineKey())
            {
                try
                {
                    RegistryKey key = localKey.OpenSubKey(keyName, true);
                    if (key == null)
                    {
                        return false;
                    }
                    key.SetValue("test", "test");
                    key.DeleteValue("test");
                    key.Close();
                    return true;
                }
                catch (UnauthorizedAccessException)
                {
                    return false;
                }
                catch (System.Security.SecurityException)
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// The 64-bit view is the default, so a 32-bit process on a 64-bit system reads the native
        /// keys rather than the redirected ones.
        /// </summary>
        private static RegistryKey OpenLocalMachineKey(RegistryView regView = RegistryView.Registry64)
        {
            return RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, regView);
        }
    }
}
