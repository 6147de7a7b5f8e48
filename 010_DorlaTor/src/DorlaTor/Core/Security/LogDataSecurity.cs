using System.Text.RegularExpressions;

namespace DorlaTor.Core.Security
{
    /// <summary>
    /// Masks secrets in text that is about to be logged: the values of JSON fields and of
    /// name=value pairs whose name speaks of a token, password, secret, key or cookie, and any
    /// JSON web token wherever it stands. The rest of the text is kept as it is.
    /// </summary>
    public static class LogDataSecurity
    {
        private const string Mask = "***";

        private const string SensitiveName = @"[\w-]*(?:token|password|passwd|secret|privatekey|private_key|apikey|api_key|authorization|cookie|credential|jwt)[\w-]*";

        // "accessToken": "value" (escaped quotes inside the value are part of it).
        private static readonly Regex JsonField = new Regex(
            "\"(?<name>" + SensitiveName + ")\"(?<sep>\\s*:\\s*)\"(?:[^\"\\\\]|\\\\.)*\"",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        // access_token=value in query strings and command lines.
        private static readonly Regex NameValue = new Regex(
            @"(?<name>\b" + SensitiveName + @")=(?<value>[^&\s""',;]+)",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        // header.payload.signature, each part base64url; the header of a JWT starts with "eyJ".
        private static readonly Regex Jwt = new Regex(
            @"\beyJ[A-Za-z0-9_-]+\.[A-Za-z0-9_-]+\.[A-Za-z0-9_-]*",
            RegexOptions.Compiled);

        public static string RemoveSensitiveData(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return text;
            }

            text = JsonField.Replace(text, "\"${name}\"${sep}\"" + Mask + "\"");
            text = NameValue.Replace(text, "${name}=" + Mask);
            return Jwt.Replace(text, Mask);
        }
    }
}
