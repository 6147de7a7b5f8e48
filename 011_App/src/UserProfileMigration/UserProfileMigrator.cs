/*
 * Converts a stored user profile to the encrypted format. It returns true only when the file
 * exists, is not yet fully encrypted, loads and is saved encrypted; every other path, including
 * exceptions, returns false.
 */
using System;
using System.IO;
using NLog;
using DorlaTor.Core.Ipc.Model;
using DorlaTor.Core.Storage;

namespace UserProfileMigration;

public static class UserProfileMigrator
{
    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
    public static bool TryMigrateToEncrypted(FileStorage<UserProfile> userProfileStorage)
    {
        var path = userProfileStorage.OutputFilePath;
        try
        {
            if (!File.Exists(path))
            {
                Logger.Trace("No UserProfile file to migrate");
                return false;
            }

            // Because this runs before Load, a second call after a successful migration returns
            // false without reading the profile.
            if (userProfileStorage.IsUserProfileFullyEncrypted())
            {
                Logger.Trace("UserProfile already in encrypted format");
                return false;
            }

            Logger.Info("Migrating UserProfile to encrypted format");
            var userProfile = userProfileStorage.Load();
            if (userProfile != null)
            {
                userProfileStorage.SaveEncryptedUserProfile(userProfile);
                Logger.Info("UserProfile migration completed successfully");
                return true;
            }
            else
            {
                // A null load is logged, not thrown, so it falls through to the false result
                // below.
                Logger.Warn("Failed to load legacy UserProfile for migration");
            }
        }
        catch (Exception ex)
        {
            // Exceptions from the existence check, load or save are caught here, so callers only
            // ever see false.
            Logger.Error(ex, "Failed to migrate UserProfile to encrypted format");
        }

        return false;
    }
}
