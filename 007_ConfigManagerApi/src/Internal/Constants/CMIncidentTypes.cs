/*
 * Internal integer codes for the four configuration fallback incidents, numbered 1 to 4.
 */
namespace ConfigManagerApi.Internal.Constants
{
    internal static class CMIncidentTypes
    {
        internal const int FallbackGlobalConfig = 1;
        internal const int FallbackSwgConfig = 2;
        internal const int FallbackUserProfile = 3;
        internal const int FallbackDpcPolicy = 4;
    }
}
