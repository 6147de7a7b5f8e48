namespace DorlaTor.Core
{
    /// <summary>
    /// Names of the values under the product's registry key (SOFTWARE\&lt;ProductName&gt;).
    /// </summary>
    public static class Constants
    {
        /// <summary>The workspace (tenant) that the installation is bound to.</summary>
        public const string StaticWorkspace = "StaticWorkspace";

        /// <summary>Whether the agent installs updates by itself.</summary>
        public const string AutomaticUpdatesRegVal = "AutomaticUpdates";

        /// <summary>The version of the update package the agent has downloaded.</summary>
        public const string DownloadedUpdateVersionRegVal = "DownloadedUpdateVersion";

        /// <summary>
        /// The URL schemes the UI registers for itself under each user's classes: the product
        /// name in lower case.
        /// </summary>
        public static readonly string[] SupportedSchemas = { DorlaTorProcess.ProductName.ToLowerInvariant() };

        /// <summary>
        /// The scheme of the older sign-in callbacks and the one the browser sign-in now calls back
        /// on. The one scheme the UI registers serves as both.
        /// </summary>
        public static string OldSchema => SupportedSchemas[0];

        public static string NewSchema => SupportedSchemas[0];

        public static string CurrentSchema => NewSchema;

        /// <summary>
        /// The tool constants that the agent's login service imports statically (using static); it
        /// names none of them yet.
        /// </summary>
        public static class Tools
        {
        }
    }
}
