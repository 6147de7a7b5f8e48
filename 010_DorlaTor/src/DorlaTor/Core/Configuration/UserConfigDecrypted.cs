using Newtonsoft.Json;

namespace DorlaTor.Core.Configuration
{
    /// <summary>
    /// A user configuration read in the clear from its file, as GlobalConfigDecrypted reads the
    /// global one.
    /// </summary>
    public class UserConfigDecrypted : UserConfig
    {
        public void DecryptFullyEncrypted(string json)
        {
            JsonConvert.PopulateObject(json, this);
        }

        public void DecryptPartiallyEncrypted(UserConfig config)
        {
            JsonConvert.PopulateObject(JsonConvert.SerializeObject(config), this);
            GlobalConfigDecrypted.UnprotectStringValues(this);
        }
    }
}
