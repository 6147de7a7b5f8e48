/*
 * Converts a registry protection event into an enriched anti-tampering event, attaching a
 * registry-operation record and a summary line that names the key, plus the value when there is
 * one. The record always carries the mapped operation, key path and native notify class. Other
 * fields are filled only when the operation code or the presence of data calls for them. Enrich
 * casts its input to RegistryProtectionEvent, so any other event type throws InvalidCastException.
 */
using Com.EVBEZO.Yarkon.Agent.Events.Security.Events;

using Cphsmon.Api.Enums;
using Cphsmon.Api.Model;

using Zenrora.SelfProtection.Events.Constants;
using Zenrora.SelfProtection.Events.Helpers;
using Zenrora.SelfProtection.Events.Models;

namespace Zenrora.SelfProtection.Events.Enrichers;

public class RegistryProtectionEventEnricher : IProtectionEventEnricher
{
    private readonly AntiTamperingEventBuilder _antiTamperingEventBuilder;

    public RegistryProtectionEventEnricher(AntiTamperingEventBuilder antiTamperingEventBuilder)
    {
        _antiTamperingEventBuilder = antiTamperingEventBuilder;
    }

    public EnrichedProtectionEvent Enrich(Guid correlationId, ProtectionEventBase evt)
    {
        var registryEvent = (RegistryProtectionEvent)evt;
        return _antiTamperingEventBuilder.Build(correlationId, registryEvent, BuildGeneralInformation(registryEvent), antiTamperingEvent =>
        {
            antiTamperingEvent.RegistryOperation = BuildRegistryOperation(registryEvent);
        });
    }

    private static RegistryOperation BuildRegistryOperation(RegistryProtectionEvent evt)
    {
        // A null KeyPath becomes an empty string; every optional field below stays at its default
        // unless its condition holds, so value, rename, hive, security and information-class data
        // appear only with the operations or data that carry them.
        var operation = new RegistryOperation
        {
            Operation = MapRegistryOperation(evt.Operation),
            KeyPath = evt.KeyPath ?? string.Empty,
            NativeNotifyClass = evt.NotifyClass
        };

        // Null and empty value names are both left unset, and the same test applies to NewKeyName
        // and HiveFilePath below.
        if (!string.IsNullOrEmpty(evt.ValueName))
        {
            operation.ValueName = evt.ValueName;
        }

        if (evt.Operation == REG_OPERATIONS.SET_VALUE)
        {
            // The mapped value type and the raw NativeValueType are both kept, so codes outside
            // the range 0–11 are still recorded even though they map to Other.
            operation.ValueType = MapRegistryValueType(evt.ValueType);
            operation.ValueDataSize = evt.ValueDataSize;
            operation.NativeValueType = evt.ValueType;
        }

        // The requested-access mask is copied only for the two open-key codes; for other
        // operations it stays out of the record.
        if (evt.Operation == REG_OPERATIONS.OPEN_KEY || evt.Operation == REG_OPERATIONS.OPEN_KEY_EX)
        {
            operation.RequestedAccess = evt.RequestedAccess;
        }

        if (!string.IsNullOrEmpty(evt.NewKeyName))
        {
            operation.NewKeyName = evt.NewKeyName;
        }

        if (!string.IsNullOrEmpty(evt.HiveFilePath))
        {
            operation.HiveFilePath = evt.HiveFilePath;
        }

        // Security information is recorded only for SET_KEY_SECURITY, and the set-information
        // class only for SET_INFORMATION_KEY.
        if (evt.Operation == REG_OPERATIONS.SET_KEY_SECURITY)
        {
            operation.SecurityInformation = evt.SecurityInformation;
        }

        if (evt.Operation == REG_OPERATIONS.SET_INFORMATION_KEY)
        {
            operation.KeySetInformationClass = evt.KeySetInformationClass;
        }

        return operation;
    }

    private static string BuildGeneralInformation(RegistryProtectionEvent evt)
    {
        string actionText = AntiTamperingActions.ToActionText(evt.Action);
        string operation = MapRegistryOperation(evt.Operation).ToString();
        // Example: key path \Registry\Machine\Software\App with value name Start gives the target
        // \Registry\Machine\Software\App\Start; without a value name, the target is the key path
        // alone.
        string target = string.IsNullOrEmpty(evt.ValueName)
            ? evt.KeyPath
            : evt.KeyPath + "\\" + evt.ValueName;
        return $"{evt.Source.Image.Path} (cmd: {evt.Source.CommandLine}) attempted {operation} " +
            $"on {target} — {actionText} by Anti-Tampering registry protection";
    }

    private static RegistryOperationType MapRegistryOperation(uint operation)
    {
        // Several native codes share one type: both delete-key codes give DeleteKey, SET_VALUE and
        // POST_SET_VALUE give SetValue, and OPEN_KEY and OPEN_KEY_EX give OpenKey; unlisted codes
        // give Unspecified.
        return operation switch
        {
            REG_OPERATIONS.DELETE_KEY => RegistryOperationType.DeleteKey,
            REG_OPERATIONS.DELETE_KEY_2 => RegistryOperationType.DeleteKey,
            REG_OPERATIONS.SET_VALUE => RegistryOperationType.SetValue,
            REG_OPERATIONS.DELETE_VALUE => RegistryOperationType.DeleteValue,
            REG_OPERATIONS.HIVE_LOAD => RegistryOperationType.LoadKey,
            REG_OPERATIONS.HIVE_UNLOAD => RegistryOperationType.UnloadKey,
            REG_OPERATIONS.SET_INFORMATION_KEY => RegistryOperationType.SetInformationKey,
            REG_OPERATIONS.SET_KEY_SECURITY => RegistryOperationType.SetKeySecurity,
            REG_OPERATIONS.POST_SET_VALUE => RegistryOperationType.SetValue,
            REG_OPERATIONS.KEY_HANDLE_CLOSE_POST => RegistryOperationType.KeyHandleClose,
            REG_OPERATIONS.OPEN_KEY => RegistryOperationType.OpenKey,
            REG_OPERATIONS.OPEN_KEY_EX => RegistryOperationType.OpenKey,
            _ => RegistryOperationType.Unspecified
        };
    }

    /// <summary>
    /// Codes 0–11 map to the named registry value types in order. Anything above 11 maps to
    /// Other.
    /// </summary>
    private static RegistryValueType MapRegistryValueType(uint valueType)
    {
        return valueType switch
        {
            0 => RegistryValueType.None,
            1 => RegistryValueType.Sz,
            2 => RegistryValueType.ExpandSz,
            3 => RegistryValueType.Binary,
            4 => RegistryValueType.Dword,
            5 => RegistryValueType.DwordBigEndian,
            6 => RegistryValueType.Link,
            7 => RegistryValueType.MultiSz,
            8 => RegistryValueType.ResourceList,
            9 => RegistryValueType.FullResourceDescriptor,
            10 => RegistryValueType.ResourceRequirementsList,
            11 => RegistryValueType.Qword,
            _ => RegistryValueType.Other,
        };
    }
}
