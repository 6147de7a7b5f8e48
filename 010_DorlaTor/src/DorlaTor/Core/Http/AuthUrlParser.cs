using System;
using System.Collections.Specialized;
using System.Linq;
using System.Web;

namespace DorlaTor.Core.Http
{
    /// <summary>
    /// Reads the parameters of a sign-in callback (schema://&lt;environment&gt;/?id_token=...):
    /// those of the query and of the fragment, the fragment's winning.
    /// </summary>
    public static class AuthUrlParser
    {
        /// <summary>
        /// Throws ArgumentException when the text is not an absolute URL on one of the UI's schemes.
        /// </summary>
        public static NameValueCollection ParseAndValidate(string url)
        {
            if (!Uri.TryCreate(url, UriKind.Absolute, out var uri))
                throw new ArgumentException("The callback is not an absolute URL: " + url, nameof(url));
            if (!Constants.SupportedSchemas.Contains(uri.Scheme, StringComparer.OrdinalIgnoreCase))
                throw new ArgumentException($"The callback's scheme '{uri.Scheme}' is not one of the UI's", nameof(url));

            var parameters = HttpUtility.ParseQueryString(uri.Query);
            var fragment = HttpUtility.ParseQueryString(uri.Fragment.TrimStart('#'));
            foreach (string key in fragment.AllKeys.Where(k => k != null))
                parameters[key] = fragment[key];
            return parameters;
        }
    }
}
