using Newtonsoft.Json.Linq;

namespace ErrorResponseFields
{
    /// <summary>
    /// Reads error fields from a JSON error response
    /// </summary>
    internal static partial class ErrorFieldReader
    {
        /// <summary>
        /// Extracts the error_type from a JObject
        /// </summary>
        public static string GetErrorType(JObject json)
        {
            // GetField is defined elsewhere in this partial class.
            return GetField(json, "error_type");
        }

        /// <summary>
        /// Extracts the error_description from a JObject
        /// </summary>
        public static string GetErrorDescription(JObject json)
        {
            return GetField(json, "error_description");
        }
    }
}
