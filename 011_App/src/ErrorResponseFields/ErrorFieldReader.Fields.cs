using Newtonsoft.Json.Linq;

namespace ErrorResponseFields
{
    internal static partial class ErrorFieldReader
    {
        /// <summary>
        /// The named field's text; null when the response or the field is missing.
        /// </summary>
        private static string GetField(JObject json, string name)
        {
            return json?.Value<string>(name);
        }
    }
}
