using System;
using System.Globalization;
using NLog;
using Zenrora.CrossSolution.Logging;

namespace DorlaTor.Core.Logging
{
    /// <summary>
    /// Keeps the log severity and the end of a timed extensive-trace window as values of the
    /// product's registry key (HKLM\SOFTWARE\&lt;ProductName&gt;), where every program of the
    /// product reads them at start-up. A value that cannot be read counts as not set; a write
    /// that fails is logged.
    /// </summary>
    public class LogLevelStore : ILogLevelStore
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        private const string SeverityValueName = "LogSeverity";
        private const string ExtensiveTraceUntilValueName = "ExtensiveTraceUntilUtc";

        public string Read()
        {
            return ReadValue(SeverityValueName);
        }

        public void Write(string severity)
        {
            WriteValue(SeverityValueName, severity);
        }

        public DateTime? ReadExtensiveTraceUntilUtc()
        {
            string value = ReadValue(ExtensiveTraceUntilValueName);
            return DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out DateTime untilUtc)
                ? untilUtc
                : null;
        }

        public void WriteExtensiveTraceUntilUtc(DateTime untilUtc)
        {
            WriteValue(ExtensiveTraceUntilValueName, untilUtc.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture));
        }

        public void ClearExtensiveTraceUntilUtc()
        {
            try
            {
                RegistryManager.DeleteValue(DorlaTorProcess.AppKeyName, ExtensiveTraceUntilValueName);
            }
            catch (Exception e)
            {
                Logger.Warn(e, "Cannot clear the extensive trace window");
            }
        }

        private static string ReadValue(string name)
        {
            try
            {
                return RegistryManager.GetValue(DorlaTorProcess.AppKeyName, name) as string;
            }
            catch (Exception)
            {
                // Read before logging is set up, so nothing is logged here.
                return null;
            }
        }

        private static void WriteValue(string name, string value)
        {
            try
            {
                RegistryManager.CreateKeyAndSetValue(DorlaTorProcess.AppKeyName, name, value);
            }
            catch (Exception e)
            {
                Logger.Warn(e, $"Cannot store {name}");
            }
        }
    }
}
