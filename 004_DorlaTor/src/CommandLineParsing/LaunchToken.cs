/*
 * Builds a key/value token from the first argument that starts with /l, ignoring case. The rest of
 * that argument has "%3D" turned back into "=", is trimmed, Base64-decoded and read as UTF-8.
 */
using System.Linq;
using NLog;

namespace CommandLineParsing
{
    public class LaunchToken
    {
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();

        public string GetKey()
        {
            return key;
        }

        private void SetKey(string newKey)
        {
            key = newKey;
        }

        private string key;

        public string GetValue()
        {
            return value;
        }

        private void SetValue(string newValue)
        {
            value = newValue;
        }

        private string value;

        public LaunchToken(string key, string value)
        {
            this.SetKey(key);
            this.SetValue(value);
        }

        /// <summary>
        /// The decoded text is split at its first colon only, so "a:b:c" gives key "a" and value
        /// "b:c". Text without a colon yields null, as does having no matching argument. Only the
        /// first matching argument is examined, and invalid Base64 throws FormatException.
        /// </summary>
        public static LaunchToken Parse(string[] args)
        {
            foreach (var arg in args.Where(s => s.StartsWith("/l", System.StringComparison.OrdinalIgnoreCase)))
            {
                var bytes = System.Convert.FromBase64String(arg.Substring(2).Replace("%3D", "=").Trim());
                var parts = System.Text.Encoding.UTF8.GetString(bytes).Split(new[] { ':' }, 2);
                if (parts.Length != 2)
                    return null;
                return new LaunchToken(parts[0], parts[1]);
            }

            return null;
        }
    }
}
