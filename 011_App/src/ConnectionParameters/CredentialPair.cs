/*
 * Holds a mutable string key and value as a DtoBase object; both start null and are read and
 * written only through the paired get and set methods, with no checks on the values.
 */
namespace ConnectionParameters
{
    internal class CredentialPair : DtoBase
    {
        private string _key;
        private string _value;

        public string GetKey()
        {
            return _key;
        }

        public void SetKey(string value)
        {
            _key = value;
        }

        public string GetValue()
        {
            return _value;
        }

        public void SetValue(string value)
        {
            _value = value;
        }
    }
}
