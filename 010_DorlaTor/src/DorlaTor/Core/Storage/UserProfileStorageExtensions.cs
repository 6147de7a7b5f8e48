using System.IO;
using DorlaTor.Core.Ipc.Model;
using DorlaTor.Core.Misc;
using Newtonsoft.Json;

namespace DorlaTor.Core.Storage
{
    /// <summary>
    /// The user profile file kept whole as one protected text (StringProtection).
    /// </summary>
    public static class UserProfileStorageExtensions
    {
        public static bool IsUserProfileFullyEncrypted(this FileStorage<UserProfile> storage)
        {
            return storage.IsFullyEncrypted(storage.OutputFilePath);
        }

        /// <summary>
        /// Loads the protected profile. A missing file loads as a new profile, and a profile still
        /// in plain JSON is read as it is (the next save protects it).
        /// </summary>
        public static UserProfile LoadEncryptedUserProfile(this FileStorage<UserProfile> storage)
        {
            if (!storage.IsUserProfileFullyEncrypted())
            {
                return storage.Load();
            }

            return JsonConvert.DeserializeObject<UserProfile>(storage.LoadEncrypted(), storage.DeserializeSettings);
        }

        /// <param name="indented">Whether the JSON inside the protection is indented.</param>
        public static void SaveEncryptedUserProfile(this FileStorage<UserProfile> storage, UserProfile profile, bool indented = true)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(storage.OutputFilePath)));
            StringProtection.WriteAllText(storage.OutputFilePath,
                JsonConvert.SerializeObject(profile, indented ? Newtonsoft.Json.Formatting.Indented : Newtonsoft.Json.Formatting.None));
        }
    }
}
