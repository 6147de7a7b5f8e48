/*
 * Declares string-keyed storage: checking for a key, adding and removing keys, reading and writing
 * values, and boolean flags per key.
 */
namespace KeyValueStorage
{
    public interface IKeyValueStore
    {
        bool ContainsKey(string key);
        void Add(string key);
        bool Remove(string key);
        void Unset(string key);
        string GetValue(string key);
        void SetValue(string key, string value);
        void SetValueFlagged(string key, string value, bool flag);
        void SetFlag(string key, bool flag);
    }
}
