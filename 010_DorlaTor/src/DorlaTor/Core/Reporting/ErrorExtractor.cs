using System;
using System.ComponentModel;
using System.Reflection;

namespace DorlaTor.Core.EventReporters
{
    /// <summary>
    /// The error_code / error_message pair that the reported events carry, taken from an error
    /// enum value: the code is the member's name, the message its Description attribute, or the
    /// name again when it has none.
    /// </summary>
    public static class ErrorExtractor
    {
        public static (string ErrorCode, string ErrorMessage) Get(Enum error)
        {
            string code = error.ToString();
            string message = error.GetType().GetField(code)?.GetCustomAttribute<DescriptionAttribute>()?.Description;
            return (code, message ?? code);
        }
    }
}
