namespace DorlaTor.Core.Extensions
{
    public static class StringExtensions
    {
        /// <summary>string.IsNullOrEmpty in the extension form the callers use.</summary>
        public static bool IsNullOrEmpty(this string value) => string.IsNullOrEmpty(value);
    }
}
