using System;

namespace DorlaTor.Core
{
    /// <summary>
    /// Decides whether a sign-in callback's host switches the environment: only when it is the
    /// China counterpart of the current environment (a user of a global environment who signed in
    /// on its China site).
    /// </summary>
    public static class ChinaCallbackEnvironmentGate
    {
        public static bool ShouldAdopt(string callbackHost, string currentEnvironment)
        {
            if (!ConfigurationManager.IsChinaEnvironment(callbackHost))
                return false;

            string chinaEnvironment = null;
            return ConfigurationManager.TryGetChinaEnvironment(currentEnvironment, ref chinaEnvironment)
                && string.Equals(chinaEnvironment, callbackHost, StringComparison.OrdinalIgnoreCase);
        }
    }
}
