using System;

namespace DorlaTor.Core.Extensions
{
    public static class StringExtensions
    {
        public static bool IsNullOrEmpty(this string value)
        {
            return string.IsNullOrEmpty(value);
        }

        /// <summary>
        /// The text without the prefixes it starts with (such as a URL scheme): the first one that
        /// matches, or, unless <paramref name="firstMatchOnly"/>, every one that matches in turn.
        /// </summary>
        public static string DropStart(this string value, string[] prefixes, bool firstMatchOnly = true, StringComparison comparison = StringComparison.Ordinal)
        {
            bool dropped;
            do
            {
                dropped = false;
                foreach (var prefix in prefixes)
                {
                    if (!string.IsNullOrEmpty(prefix) && value.StartsWith(prefix, comparison))
                    {
                        value = value.Substring(prefix.Length);
                        dropped = true;
                        break;
                    }
                }
            } while (dropped && !firstMatchOnly);

            return value;
        }
    }
}
