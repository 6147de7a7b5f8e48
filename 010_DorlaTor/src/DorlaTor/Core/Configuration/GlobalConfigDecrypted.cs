using DorlaTor.Core.Misc;
using Newtonsoft.Json;

namespace DorlaTor.Core.Configuration
{
    /// <summary>
    /// A global configuration read in the clear from its file: either a file protected as a whole
    /// (its unprotected JSON) or an older JSON file whose values may be protected one by one.
    /// </summary>
    public class GlobalConfigDecrypted : GlobalConfig
    {
        public void DecryptFullyEncrypted(string json)
        {
            JsonConvert.PopulateObject(json, this);
        }

        public void DecryptPartiallyEncrypted(GlobalConfig config)
        {
            JsonConvert.PopulateObject(JsonConvert.SerializeObject(config), this);
            UnprotectStringValues(this);
        }

        /// <summary>Unprotects each string property that holds a protected value.</summary>
        internal static void UnprotectStringValues(object config)
        {
            foreach (var property in config.GetType().GetProperties())
            {
                if (property.PropertyType == typeof(string) && property.CanWrite
                    && property.GetValue(config) is string value && StringProtection.IsProtected(value))
                {
                    property.SetValue(config, StringProtection.Unprotect(value));
                }
            }
        }
    }
}
