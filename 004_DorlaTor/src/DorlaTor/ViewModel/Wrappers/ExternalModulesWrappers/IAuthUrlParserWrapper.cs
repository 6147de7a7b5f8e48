using System.Collections.Specialized;

namespace DorlaTor.ViewModel.Wrappers.ExternalModulesWrappers
{
    /// <summary>
    /// Interface describing a wrapper of static class <see cref="AuthUrlParser"/>.
    /// </summary>
    public interface IAuthUrlParserWrapper
    {
        /// <summary>
        /// Parses the given URL to <see cref="AuthUrlParameters"/>.
        /// </summary>
        /// <param name="url">URL to parse.</param>
        NameValueCollection? ParseAndValidate(string url);
    }
}
