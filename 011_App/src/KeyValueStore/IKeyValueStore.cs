/*
 * Declares a store of string values under string keys, with operations to check, validate, read,
 * write, clear and remove keys and to set a boolean flag per key.
 */
#pragma warning disable 67

namespace KeyValueStore
{
    public interface IKeyValueStore
    {
        bool ContainsKey(string key);
        void RemoveKey(string key);
        bool ValidateKey(string key);
        void ClearKey(string key);
        string ReadValue(string key);
        void WriteValue(string key, string value);
        void WriteValueWithFlag(string key, string value, bool flag);
        void SetFlag(string key, bool flag);
    }
}
