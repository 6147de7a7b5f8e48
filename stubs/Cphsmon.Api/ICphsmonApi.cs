// Stands in for the self-protection driver client cphsmon-client.dll (Cphsmon.Api), which can't be had:
// only the members that 001_ZenroraSelfProtection and the agent's start-up call.
using System;
using Cphsmon.Api.Constants;
using Cphsmon.Api.Model;

namespace Cphsmon.Api
{
    /// <summary>
    /// The client of the self-protection driver: initialize once, start protection with a
    /// configuration, stop, uninitialize. Protection events and the client's log lines come back
    /// through the two events.
    /// </summary>
    public interface ICphsmonApi
    {
        event Action<DebugLogSeverity, string> OnDebugLogMessage;

        event Action<ProtectionEventType, ProtectionEventBase> OnProtectionEvent;

        bool Initialize();

        bool Start(SelfProtectionConfig config);

        bool Stop();

        bool Uninitialize();
    }
}
