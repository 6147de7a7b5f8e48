#nullable enable

using Newtonsoft.Json.Linq;
using NLog;
using DorlaTor.Core.Misc;
using System;
using System.IO;

namespace DowngradeFiles
{
    /// <summary>
    /// File readers and writers for the downgrade export and the legacy state it is rebuilt from.
    /// </summary>
    internal static class DowngradeFileUtils
    {
        private static readonly Logger LOG = LogManager.GetCurrentClassLogger();

        /// <summary>Unprotects a value written with <c>StringProtection</c>; null when it is empty or cannot be unprotected.</summary>
        public static string? UnprotectOrNull(string value)
        {
            // An empty input gives null rather than an empty string, the same result as a failed
            // unprotect.
            if (string.IsNullOrEmpty(value))
            {
                return null;
            }

            try
            {
                return StringProtection.Unprotect(value);
            }
            catch (Exception e)
            {
                LOG.Warn(e, "[DowngradeFileUtils] Failed to unprotect a value");
                return null;
            }
        }

        /// <summary>Reads a plain JSON file; null when it cannot.</summary>
        public static JObject? ReadJsonFile(string path) => TryRead(path, () => JObject.Parse(File.ReadAllText(path)));

        /// <summary>Reads a <c>StringProtection.WriteAllText</c> JSON file; null when it cannot.</summary>
        public static JObject? ReadProtectedJsonFile(string path) => TryRead(path, () => JObject.Parse(StringProtection.ReadAllText(path)));

        /// <summary>Reads a <c>StringProtection.WriteAllText</c> text file; null when it cannot.</summary>
        public static string? ReadProtectedTextFile(string path) => TryRead(path, () => StringProtection.ReadAllText(path));

        /// <summary>Reads a <c>StringProtection.WriteAllBytes</c> file and base64-encodes it; null when it cannot.</summary>
        public static string? ReadProtectedBase64File(string path) => TryRead(path, () => Convert.ToBase64String(StringProtection.ReadAllBytes(path)));

        /// <summary>Reads a plain file and base64-encodes its bytes; null when it cannot.</summary>
        public static string? ReadBase64File(string path) => TryRead(path, () => Convert.ToBase64String(File.ReadAllBytes(path)));

        /// <summary>Atomic write: a half-written file is the worst outcome, because both agents can read it.</summary>
        public static void WriteAtomic(string path, string contents)
        {
            var temp = path + ".tmp";
            try
            {
                // The fixed ".tmp" name next to the target is overwritten on each call. Two writes
                // to the same path at once would share it.
                File.WriteAllText(temp, contents);
                // Passing true replaces an existing target. The content goes through the temporary
                // file first, so the target is replaced only once that write has completed.
                File.Move(temp, path, true);
            }
            catch (Exception e)
            {
                LOG.Error(e, "[DowngradeFileUtils] WriteAtomic: failed to write " + path + ", deleting any partial output");
                DeleteIfExists(temp);
                // The target is deleted as well, so after a failure neither file remains. A reader
                // then finds no file at all instead of partial content.
                DeleteIfExists(path);
                // The exception is rethrown after the cleanup, so the caller still sees the
                // failure.
                throw;
            }
        }

        /// <summary>
        /// Deletes a file if it exists; a failure is logged rather than thrown.
        /// </summary>
        public static void DeleteIfExists(string path)
        {
            try
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch (Exception e)
            {
                LOG.Warn(e, "[DowngradeFileUtils] DeleteIfExists: failed to delete " + path);
            }
        }

        /// <summary>
        /// Shared scaffold behind the readers: checks existence, parses, and returns null on a missing
        /// file or any parse exception.
        /// </summary>
        private static T? TryRead<T>(string path, Func<T?> parse) where T : class
        {
            // A missing file is logged at Info and counts as normal. Parse failures are logged at
            // Warn. Both return null.
            if (!File.Exists(path))
            {
                LOG.Info("[DowngradeFileUtils] " + path + " does not exist");
                return null;
            }

            try
            {
                return parse();
            }
            catch (Exception e)
            {
                LOG.Warn(e, "[DowngradeFileUtils] Failed to read " + path);
                return null;
            }
        }
    }
}
