using System;

namespace DorlaTor.Core.Extensions
{
    /// <summary>
    /// A command-line argument for ProcessExtensions.TryExecute whose value is quoted on the
    /// command line and may be masked in the logged command: with MyUserAndMachine the names of
    /// the current user, domain and machine are replaced by "***" in the log.
    /// </summary>
    public class SecureString
    {
        public enum ObfuscationMode
        {
            None,
            MyUserAndMachine,
        }

        private const string Mask = "***";

        private readonly string value;
        private readonly ObfuscationMode mode;
        private readonly bool quote;
        private readonly string prefix;

        public SecureString(string value, ObfuscationMode mode = ObfuscationMode.None, bool quote = true, string prefix = "")
        {
            this.value = value ?? string.Empty;
            this.mode = mode;
            this.quote = quote;
            this.prefix = prefix ?? string.Empty;
        }

        /// <summary>The argument as it goes on the command line, e.g. mtu="1400".</summary>
        public override string ToString()
        {
            return Format(value);
        }

        /// <summary>The argument as it goes into the log.</summary>
        public string ToLogString()
        {
            string shown = value;
            if (mode == ObfuscationMode.MyUserAndMachine)
            {
                foreach (string name in new[] { Environment.UserName, Environment.UserDomainName, Environment.MachineName })
                {
                    if (!string.IsNullOrEmpty(name))
                    {
                        shown = shown.Replace(name, Mask, StringComparison.OrdinalIgnoreCase);
                    }
                }
            }
            return Format(shown);
        }

        private string Format(string text)
        {
            return prefix + (quote ? "\"" + text + "\"" : text);
        }
    }
}
