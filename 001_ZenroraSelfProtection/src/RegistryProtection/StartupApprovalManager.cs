using System;
using Microsoft.Win32;
using NLog;
using DorlaTor.Core;

namespace Zenrora.SelfProtection.RegistryProtection
{
    /// <summary>
    /// Reads and turns on the StartupApproved marker that Windows keeps for the agent's machine-wide
    /// Run entry: Task Manager's Startup apps page turns an entry off by writing a binary value whose
    /// first byte is odd, and on again with an even one.
    /// </summary>
    public class StartupApprovalManager : IStartupApprovalManager
    {
        public const string RunKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";
        public const string StartupApprovedRunKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\Run";

        /// <summary>The agent's Run entry is named after the product.</summary>
        public static string AgentValueName => DorlaTorProcess.ProductName;

        private static readonly Logger _logger = LogManager.GetLogger("selfprotection");

        private static readonly byte[] _enabledMarker = { 0x02, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0 };

        /// <summary>
        /// A missing key or value, and a read failure, count as not turned off.
        /// </summary>
        public bool IsAgentStartupTurnedOff() => ReadTurnedOff() ?? false;

        /// <summary>
        /// True when the entry is (now) not turned off; false when the marker could not be read or written.
        /// </summary>
        public bool EnsureAgentStartupEnabled()
        {
            bool? turnedOff = ReadTurnedOff();
            if (turnedOff != true)
            {
                return turnedOff == false;
            }

            try
            {
                RegistryManager.SetValue(StartupApprovedRunKey, AgentValueName, _enabledMarker);
                _logger.Info("[StartupApproval] the agent's Startup apps entry was turned off; turned it on");
                return true;
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "[StartupApproval] failed to turn on the agent's Startup apps entry");
                return false;
            }
        }

        /// <returns>null when the marker could not be read.</returns>
        private static bool? ReadTurnedOff()
        {
            try
            {
                var (value, kind) = RegistryManager.GetValueWithKind(StartupApprovedRunKey, AgentValueName);
                return kind == RegistryValueKind.Binary && value is byte[] data && data.Length > 0 && (data[0] & 1) != 0;
            }
            catch (ArgumentException)
            {
                // The StartupApproved key does not exist: nothing was turned off.
                return false;
            }
            catch (Exception ex)
            {
                _logger.Warn(ex, "[StartupApproval] failed to read the agent's Startup apps marker");
                return null;
            }
        }
    }
}
