using NLog;
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace DorlaTor.Core.Misc
{
    public static class TenantDirectoryHelper
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Returns a safe, IO-friendly folder name based on the tenant ID.
        /// </summary>
        public static string GetHashedTenantId(string tenantId)
        {
            // Null or empty is passed through unchanged, not hashed.
            if (string.IsNullOrEmpty(tenantId))
                return tenantId;

            using (var sha256 = SHA256.Create())
            {
                var bytes = Encoding.UTF8.GetBytes(tenantId);
                var hash = sha256.ComputeHash(bytes);
                // Strip the '-' separators from the hex string
                return BitConverter.ToString(hash).Replace("-", "").Substring(0, 32);
            }
        }

        public static string MigrateToHashedDirectory(string oldPath, string tenantId, bool useCommonAppData = false)
        {
            // Without a tenant there is nothing to hash, so the caller keeps its original path.
            if (string.IsNullOrEmpty(tenantId))
                return oldPath;

            string baseDirectory;
            if (useCommonAppData)
            {
                baseDirectory = DorlaTorProcess.GetProgramDataDirectory();
            }
            else
            {
                // Default layout places the hashed folder beside the old one, e.g.
                // parent\\OldTenantId becomes parent\\<hash>.
                baseDirectory = Path.GetDirectoryName(oldPath);
            }

            string hashedName = GetHashedTenantId(tenantId);
            string newPath = Path.Combine(baseDirectory, hashedName);
            
            // If the new hashed tenant directory is already populated with
            // config files, it takes precedence.  This is the post-merge
            // state — the app has now run under this tenant and kept it —
            // and we must not wind back to a stale older tenant that was
            // left behind at its own hashed path.
            if (IsPopulatedDirectory(newPath))
                return newPath;

            // Prefer the exact tenant's own intermediate hashed directory
            // (useCommonAppData shape: OldTenantId/<hash>) over the raw
            // OldTenantId base-dir fallback.  On a tenant A → tenant B
            // transition, oldPath still points at the OLD tenant's raw
            // directory; taking it first would copy the previously-active
            // tenant's files into B and also delete it in the cleanup below,
            // destroying the very fallback source this method then detects.
            string intermediatePath = useCommonAppData ? GetIntermediateHashedPath(oldPath, hashedName) : null;
            string sourcePath = null;
            if (IsPopulatedDirectory(intermediatePath))
            {
                sourcePath = intermediatePath;
            }
            else if (Directory.Exists(oldPath))
            {
                sourcePath = oldPath;
            }

            if (sourcePath == null)
            {
                return newPath;
            }

            try
            {
                Directory.CreateDirectory(newPath);
                // Files in subdirectories are copied too, keeping their relative layout, before the
                // recursive delete below removes the source.
                foreach (var file in Directory.GetFiles(sourcePath, "*", SearchOption.AllDirectories))
                {
                    var dest = Path.Combine(newPath, file.Substring(sourcePath.Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
                    Directory.CreateDirectory(Path.GetDirectoryName(dest));
                    // Overwrite allows a retry after a partial earlier copy into an existing empty
                    // destination.
                    File.Copy(file, dest, true);
                }

                // Delete runs only after every copy succeeded; a failure earlier leaves the source
                // intact and returns it.
                Directory.Delete(sourcePath, true);
                Logger.Info("Successfully migrated tenant directory from " + sourcePath + " to " + newPath);
                return newPath;
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Failed to migrate tenant directory from " + sourcePath + " to " + newPath);
                // On failure the caller keeps working from the source, which may be partially
                // copied to newPath.
                return sourcePath; // Fallback to sourcePath if failed
            }
        }

        /// <summary>
        /// The intermediate hashed directory belonging to the same tenant the
        /// caller is migrating to: OldTenantId/&lt;hash(currentTenant)&gt;,
        /// derived from the parent directory of the old path.
        /// </summary>
        private static string GetIntermediateHashedPath(string oldPath, string hashedName)
        {
            var tenantIdDir = Path.GetDirectoryName(oldPath);
            if (string.IsNullOrEmpty(tenantIdDir))
            {
                return null;
            }

            return Path.Combine(tenantIdDir, hashedName);
        }

        /// <summary>
        /// True when the path is an existing directory that actually contains
        /// content.  An existing-but-empty directory is treated as absent so a
        /// previously created empty destination cannot mask a populated source.
        /// </summary>
        private static bool IsPopulatedDirectory(string path)
        {
            if (string.IsNullOrEmpty(path))
                return false;

            try
            {
                // Enumeration errors such as access denial count as not populated rather than
                // propagating.
                return Directory.Exists(path)
                    && Directory.EnumerateFileSystemEntries(path).Any();
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "Failed to enumerate directory: " + path);
                return false;
            }
        }
    }
}
