using System.IO;
using Newtonsoft.Json;

namespace DorlaTor.Core.Misc
{
    public static class JsonHelper
    {
        /// <summary>
        /// Deserializes the JSON and refuses an empty result: a document that reads as null
        /// ("null", empty or whitespace) throws instead of being returned.
        /// </summary>
        public static T DeserializeAndVerify<T>(this string json)
        {
            var value = string.IsNullOrWhiteSpace(json) ? default : JsonConvert.DeserializeObject<T>(json);
            if (value == null)
            {
                throw new InvalidDataException($"The JSON does not hold a {typeof(T).Name}");
            }

            return value;
        }
    }
}
