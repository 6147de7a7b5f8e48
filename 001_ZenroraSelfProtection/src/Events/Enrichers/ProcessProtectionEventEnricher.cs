/*
 * Builds the enriched anti-tampering event for a process protection event through the shared
 * builder. It attaches a process-operation record holding the mapped operation, target process id,
 * target image path (empty when null) and requested access, plus a summary line. The input is cast
 * to ProcessProtectionEvent, so any other event type throws InvalidCastException.
 */
using Com.EVBEZO.Yarkon.Agent.Events.Security.Events;

using Cphsmon.Api.Enums;
using Cphsmon.Api.Model;

using Zenrora.SelfProtection.Events.Constants;
using Zenrora.SelfProtection.Events.Helpers;
using Zenrora.SelfProtection.Events.Models;

namespace Zenrora.SelfProtection.Events.Enrichers;

public class ProcessProtectionEventEnricher : IProtectionEventEnricher
{
    private readonly AntiTamperingEventBuilder _antiTamperingEventBuilder;

    public ProcessProtectionEventEnricher(AntiTamperingEventBuilder antiTamperingEventBuilder)
    {
        _antiTamperingEventBuilder = antiTamperingEventBuilder;
    }

    public EnrichedProtectionEvent Enrich(Guid correlationId, ProtectionEventBase evt)
    {
        var processEvent = (ProcessProtectionEvent)evt;
        return _antiTamperingEventBuilder.Build(correlationId, processEvent, BuildGeneralInformation(processEvent), antiTamperingEvent =>
        {
            antiTamperingEvent.ProcessOperation = new ProcessOperation
            {
                Operation = MapProcessOperation(processEvent.Operation),
                ProcessId = processEvent.Target.ProcessId,
                ProcessPath = processEvent.Target.Image.Path ?? string.Empty,
                RequestedAccess = processEvent.RequestedAccess
            };
        });
    }

    private static string BuildGeneralInformation(ProcessProtectionEvent evt)
    {
        string actionText = AntiTamperingActions.ToActionText(evt.Action);
        var operationType = MapProcessOperation(evt.Operation);

        string baseMessage = $"{evt.Source.Image.Path} (cmd: {evt.Source.CommandLine}) attempted {operationType} " +
            $"on {evt.Target.Image.Path} — {actionText} by Anti-Tampering process protection";

        // For terminate attempts, the text also names the Caller process and PID, which are kept
        // in fields separate from the Source that opens the message.
        if (evt.Operation == PROCESS_OPERATIONS.TERMINATE)
        {
            baseMessage += $" (caller: {evt.Caller.Image.Path}, PID {evt.Caller.ProcessId})";
        }

        return baseMessage;
    }

    /// <summary>
    /// Codes other than access and terminate map to Unspecified.
    /// </summary>
    private static ProcessOperationType MapProcessOperation(uint operation)
    {
        // Access and terminate both map to HandleCreate, so the operation record holds the same
        // value for both; only the caller suffix in the summary text marks a terminate.
        return operation switch
        {
            PROCESS_OPERATIONS.ACCESS => ProcessOperationType.HandleCreate,
            PROCESS_OPERATIONS.TERMINATE => ProcessOperationType.HandleCreate,
            _ => ProcessOperationType.Unspecified
        };
    }
}
