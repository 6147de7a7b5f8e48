using System;

namespace SwgCallbacks
{
    /// <summary>
    /// Codes the SWG module passes to its callbacks (log priority of a posted message, threat
    /// type and flags of a traffic event). Only the members the handler reads are listed; the
    /// module's numeric values are not in the source, so the values follow declaration order
    /// (threat types from 1, leaving 0 to traffic with no threat; flags: one bit each).
    /// </summary>
    public static class SwgEventCodes
    {
        public enum LogPriority : uint
        {
            Info,
            Warn,
            Error,
        }

        public enum ThreatTypes
        {
            Pua = 1,
            FileScanner,
            ProviderNotResponding,
            DeviceQueueFull,
        }

        [Flags]
        public enum FlagsRaised
        {
            AVP_FLAGS_MODIFIED = 1,
            AVP_FLAGS_FILE_FULLY_DOWNLOADED = 2,
            AVP_FLAGS_REQUIRES_POST_SCAN = 4,
            AVP_FLAGS_ERROR_SENDING_HEADER = 8,
            AVP_FLAGS_ERROR_SENDING_UNSPECIFIED = 16,
        }
    }
}
