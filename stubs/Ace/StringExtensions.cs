// Stands in for Ace's string extensions (not served): the emptiness check the agent's SDPv2 error handler uses.
namespace Ace
{
    public static class StringExtensions
    {
        public static bool IsNotNullOrEmpty(this string value)
        {
            return !string.IsNullOrEmpty(value);
        }
    }
}
