using System;
using System.Globalization;
using System.Linq;
using DorlaTor.Core.Ipc.Model;

namespace DorlaTor.Core.InterProcCommunication
{
    /// <summary>
    /// Writes the start reasons as one command-line argument ("/StartReasons:66") and reads
    /// them back from a command line.
    /// </summary>
    public static class AppStartReasonCmdArg
    {
        private const string Switch = "/StartReasons:";

        public static string Compose(AppStartReasons reasons)
        {
            return Switch + ((int)reasons).ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>The reasons of the first such argument in the command line; None without one.</summary>
        public static AppStartReasons Parse(string commandLine)
        {
            string argument = (commandLine ?? string.Empty)
                .Split((char[])null, StringSplitOptions.RemoveEmptyEntries)
                .FirstOrDefault(a => a.StartsWith(Switch, StringComparison.OrdinalIgnoreCase));
            return argument != null && int.TryParse(argument.Substring(Switch.Length), NumberStyles.Integer, CultureInfo.InvariantCulture, out int value)
                ? (AppStartReasons)value
                : AppStartReasons.None;
        }
    }
}
