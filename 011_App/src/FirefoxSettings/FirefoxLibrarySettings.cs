/*
 * Carries the single library path that JSON supplies under the key ff_library_path; it stays null
 * when that key is missing.
 */
using Newtonsoft.Json;

namespace FirefoxSettings
{
    public class FirefoxLibrarySettings
    {
        private string m_ffLibraryPath;

        [JsonProperty("ff_library_path")]
        public string FfLibraryPath { get => m_ffLibraryPath; set => m_ffLibraryPath = value; }

        public FirefoxLibrarySettings()
        {
        }
    }
}
