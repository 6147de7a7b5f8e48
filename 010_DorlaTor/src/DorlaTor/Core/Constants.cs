namespace DorlaTor.Core
{
    /// <summary>
    /// Names of the values under the product's registry key (SOFTWARE\&lt;ProductName&gt;).
    /// </summary>
    public static class Constants
    {
        /// <summary>The workspace (tenant) that the installation is bound to.</summary>
        public const string StaticWorkspace = "StaticWorkspace";
    }
}
