/*
 * Probes HKEY_LOCAL_MACHINE once, in the constructor, for .NET Framework setup keys and exposes
 * the results as read-only flags serialized under version-named JSON keys. Each flag is true when
 * the named value exists under its key, whatever data the value holds. For 4.0 it also records
 * which profile key was found.
 */
using Microsoft.Win32;

using Newtonsoft.Json;

namespace DorlaTor.Misc
{
    public class DotNetVersions
    {
        private bool v20;
        private bool v30;
        private bool v35;
        private bool v40;
        private bool v45;
        /// <summary>
        /// Stays null when neither v4 profile key has an Install value, and the Profile property is
        /// then left out of the JSON.
        /// </summary>
        private string profile;

        [JsonProperty("v2.0")]
        public bool V20
        {
            get
            {
                return v20;
            }
            private set
            {
                v20 = value;
            }
        }

        [JsonProperty("v3.0")]
        public bool V30
        {
            get
            {
                return v30;
            }
            private set
            {
                v30 = value;
            }
        }

        [JsonProperty("v3.5")]
        public bool V35
        {
            get
            {
                return v35;
            }
            private set
            {
                v35 = value;
            }
        }

        [JsonProperty("v4.0")]
        public bool V40
        {
            get
            {
                return v40;
            }
            private set
            {
                v40 = value;
            }
        }

        [JsonProperty("v4.5")]
        public bool V45
        {
            get
            {
                return v45;
            }
            private set
            {
                v45 = value;
            }
        }

        [JsonProperty("Profile", NullValueHandling = NullValueHandling.Ignore)]
        public string Profile
        {
            get
            {
                return profile;
            }
            private set
            {
                profile = value;
            }
        }

        public DotNetVersions()
        {
            V20 = HklmSubkeyValueExists(
                "Software\\Microsoft\\NET Framework Setup\\NDP\\v2.0.50727",
                "Install");

            V30 = HklmSubkeyValueExists(
                "Software\\Microsoft\\NET Framework Setup\\NDP\\v3.0\\Setup",
                "InstallSuccess");

            V35 = HklmSubkeyValueExists(
                "Software\\Microsoft\\NET Framework Setup\\NDP\\v3.5",
                "Install");

            // Full is checked after Client, so when both keys carry Install the profile ends as
            // "Full". V40 is only ever set true here and otherwise keeps its default of false.
            if (HklmSubkeyValueExists(
                "Software\\Microsoft\\NET Framework Setup\\NDP\\v4\\Client",
                "Install"))
            {
                V40 = true;
                Profile = "Client";
            }

            if (HklmSubkeyValueExists(
                "Software\\Microsoft\\NET Framework Setup\\NDP\\v4\\Full",
                "Install"))
            {
                V40 = true;
                Profile = "Full";
            }

            // This reads the same v4 Full key as the check above but tests for a Release value
            // instead of Install, so its result does not depend on V40.
            V45 = HklmSubkeyValueExists(
                "Software\\Microsoft\\NET Framework Setup\\NDP\\v4\\Full",
                "Release");
        }

        private bool HklmSubkeyValueExists(
            string hklmSubkeyPath,
            string subkeyValueName)
        {
            return GetHklmSubkeyValue(
                hklmSubkeyPath,
                subkeyValueName) != null;
        }

        private static object GetHklmSubkeyValue(
            string hklmSubkeyPath,
            string subkeyValueName)
        {
            // OpenSubKey with only a path opens the key read-only and returns null when the key
            // does not exist, which becomes a null result here.
            var key = Registry.LocalMachine.OpenSubKey(hklmSubkeyPath);

            if (key == null)
            {
                return null;
            }

            // The key handle is disposed after the read, and GetValue returns the given null
            // default when the value name is absent.
            using (key)
            {
                return key.GetValue(
                    subkeyValueName,
                    null);
            }
        }
    }
}
