using System.IO;
using DorlaTor.Core.Misc;
using Newtonsoft.Json;

namespace DorlaTor.Core.Storage
{
    /// <summary>
    /// Keeps one item as a JSON file. The file of a directory or a user is named after the type
    /// ("ServiceContextState.json", "UserProfile.json"). A file that does not exist loads as a new
    /// item; a file that is not valid JSON throws a JsonException.
    /// </summary>
    public class FileStorage<T> : IStorage<T> where T : new()
    {
        private FileStorage(string outputFilePath)
        {
            OutputFilePath = outputFilePath;
        }

        public string OutputFilePath { get; }

        /// <summary>Settings for Load; null uses Newtonsoft's defaults.</summary>
        public JsonSerializerSettings DeserializeSettings { get; set; }

        public static FileStorage<T> ForFile(string filePath)
        {
            return new FileStorage<T>(filePath);
        }

        public static FileStorage<T> ForDirectory(string directory)
        {
            return ForFile(Path.Combine(directory, typeof(T).Name + ".json"));
        }

        /// <summary>The file of one Windows user, in the service's data folder under the user's SID.</summary>
        public static FileStorage<T> ForSid(string sid)
        {
            return ForDirectory(Path.Combine(DorlaTorProcess.GetSvcAppDataDirectory(), sid));
        }

        public T Load()
        {
            if (!File.Exists(OutputFilePath))
            {
                return new T();
            }

            return JsonConvert.DeserializeObject<T>(File.ReadAllText(OutputFilePath), DeserializeSettings);
        }

        public void Save(T item)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(OutputFilePath)));
            File.WriteAllText(OutputFilePath, JsonConvert.SerializeObject(item, Newtonsoft.Json.Formatting.Indented));
        }

        /// <summary>
        /// True when the whole file is one protected text (StringProtection) rather than JSON whose
        /// fields may be protected one by one.
        /// </summary>
        public bool IsFullyEncrypted(string filePath)
        {
            if (!File.Exists(filePath))
            {
                return false;
            }

            string content = File.ReadAllText(filePath).Trim();
            return content.Length > 0 && content[0] != '{' && content[0] != '[';
        }

        /// <summary>The JSON text of a fully protected file, unprotected.</summary>
        public string LoadEncrypted()
        {
            return StringProtection.Unprotect(File.ReadAllText(OutputFilePath).Trim());
        }
    }
}
