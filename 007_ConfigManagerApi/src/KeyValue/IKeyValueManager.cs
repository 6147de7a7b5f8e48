/*
 * String key-value store divided by domain, with per-key set, get and delete, and a call that
 * clears a whole domain.
 */
namespace ConfigManagerApi.KeyValue
{
    public interface IKeyValueManager
    {
        bool setValue(Constants.CMKeyValueDomain domain, string key, string value);
        string getValue(Constants.CMKeyValueDomain domain, string key);
        bool deleteValue(Constants.CMKeyValueDomain domain, string key);
        bool clearDomain(Constants.CMKeyValueDomain domain);
    }
}
