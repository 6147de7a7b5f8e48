using Cphsmon.Api.Model;

namespace Zenrora.SelfProtection.Events.Filtering;

/// <summary>
/// Decides whether a self-protection event is forwarded to the server. The kernel driver
/// reports access to our protected resources bluntly, so events are dropped when they are
/// known to reflect normal, benign application behavior rather than real tampering.
/// </summary>
public static class ProtectionEventForwardingPolicy
{
    /// <summary>
    /// Requested-access bits that can mean real tampering (write/delete/change access to our
    /// process or files); a notification whose request carries none of them is not tampering.
    /// </summary>
    private const uint TAMPERING_PROCESS_RIGHTS = 0x_0000_0BAB;   // PROCESS_TERMINATE | PROCESS_CREATE_THREAD | PROCESS_VM_OPERATION | PROCESS_VM_WRITE |
                                                                  // PROCESS_CREATE_PROCESS | PROCESS_SET_QUOTA | PROCESS_SET_INFORMATION | PROCESS_SUSPEND_RESUME

    private const uint TAMPERING_FILE_RIGHTS = 0x_000D_0156;      // FILE_WRITE_DATA | FILE_APPEND_DATA | FILE_WRITE_EA | FILE_WRITE_ATTRIBUTES |
                                                                  // FILE_DELETE_CHILD | DELETE | WRITE_DAC | WRITE_OWNER

    private static readonly string[] SystemDirectories = new[]
    {
        Environment.GetFolderPath(Environment.SpecialFolder.System),        // %SystemRoot%\System32
        Environment.GetFolderPath(Environment.SpecialFolder.SystemX86),     // %SystemRoot%\SysWOW64 on 64-bit Windows
    };

    /// <summary>
    /// Static initializers run in textual order. These directory arrays must stay above the tables
    /// that use them, or those entries would capture null.
    /// </summary>
    private static readonly string[] DefenderForEndpointDirectories = new[]
    {
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            "Windows Defender Advanced Threat Protection"),
    };

    /// <summary>
    /// Each array holds both the 64-bit and the 32-bit Program Files root for the vendor.
    /// </summary>
    private static readonly string[] McAfeeDirectories = ProgramFilesDirectories("McAfee");
    private static readonly string[] TotalSecurityDirectories = ProgramFilesDirectories("360");

    /// <summary> Known benign calling processes, with the directories their image must lie in (null = any). </summary>
    private static readonly BenignCallingProcess[] BenignCallingProcesses = new[]
    {
        new BenignCallingProcess("werfault.exe", SystemDirectories),                        // Windows Error Reporting
        new BenignCallingProcess("msiexec.exe", SystemDirectories),                         // Windows Installer Service
        new BenignCallingProcess("mssense.exe", DefenderForEndpointDirectories),            // Defender for Endpoint
        new BenignCallingProcess("onedrive.exe"),                                           // OneDrive, runs from per-user dirs
        new BenignCallingProcess("microsoft.management.services.intunewindowsagent.exe"),   // Intune Management Extension
        new BenignCallingProcess("vf_agent.exe"),
    };

    /// <summary> Benign (process, access-right combination) pairs, applied only to process events. </summary>
    private static readonly BenignAccessCombination[] ProcessBenignCombinations = new[]
    {
        new BenignAccessCombination("taskmgr.exe", allowedTamperingRights: 0x0200, SystemDirectories),        // PROCESS_SET_INFORMATION
        new BenignAccessCombination("ctfmon.exe", allowedTamperingRights: 0x0800, SystemDirectories),         // PROCESS_SUSPEND_RESUME
        new BenignAccessCombination("qhactivedefense.exe", allowedTamperingRights: 0x0800, TotalSecurityDirectories), // PROCESS_SUSPEND_RESUME
        new BenignAccessCombination("mc-fw-host.exe", allowedTamperingRights: 0x0800, McAfeeDirectories),     // PROCESS_SUSPEND_RESUME
        new BenignAccessCombination("uihost.exe", allowedTamperingRights: 0x0800, McAfeeDirectories),         // PROCESS_SUSPEND_RESUME
    };

    /// <summary>
    /// The reason an event is <b>not</b> forwarded, or <c>null</c> when it should be forwarded.
    /// </summary>
    public static ProtectionEventDropReason? GetDropReason(ProtectionEventType eventType, ProtectionEventBase evt)
    {
        // This return comes before every benign-process check, so no benign entry can suppress a
        // registry event.
        if (eventType == ProtectionEventType.Registry)
        {
            // Registry events are always forwarded.
            return null;
        }

        // Name-only entries do not suppress blocked process requests that carry a tampering right.
        if (IsBenignCallingProcess(evt) &&
            (eventType != ProtectionEventType.Process || evt.Action != 1 || (evt.RequestedAccess & TAMPERING_PROCESS_RIGHTS) == 0 || IsVerifiedBenignCallingProcess(evt)))
        {
            // We get here when a source or caller name matches and the event is either not a
            // blocked process request with a tampering right, or is matched by a
            // directory-verified entry. Example: a blocked process request for PROCESS_TERMINATE
            // from a name-only entry is not dropped here. The same request from werfault.exe
            // inside a system directory is dropped.
            return ProtectionEventDropReason.BenignCallingProcess;
        }

        if (evt.Action != 1)
        {
            // Only blocked attempts (action 1) are examined further; all others are forwarded.
            return null;
        }

        // A blocked request with no recorded access is forwarded. Otherwise a zero mask would
        // always pass the non-tampering test below.
        if (evt.RequestedAccess == 0)
        {
            return null;
        }

        // A blocked notification is only forwarded when the request carried a right that
        // could mean tampering.
        if ((evt.RequestedAccess & GetTamperingAccessMask(eventType)) == 0)
        {
            // Example: a process request of 0x0400 gives 0x0400 & 0x0BAB = 0, so it is dropped. A
            // request of 0x0200 leaves 0x0200, so it continues.
            return ProtectionEventDropReason.NonTamperingAccess;
        }

        // Reached only when the request carries at least one tampering bit.
        if (eventType == ProtectionEventType.Process && MatchesProcessBenignCombination(evt))
        {
            return ProtectionEventDropReason.BenignAccessCombination;
        }

        return null;
    }

    /// <summary> True when the event's source or caller is a known benign process. </summary>
    private static bool IsBenignCallingProcess(ProtectionEventBase evt)
    {
        if (IsBenignProcessName(evt.Source.Image.Path))
        {
            return true;
        }

        // Only process events carry a caller; other types are judged by their source alone.
        return evt is ProcessProtectionEvent processEvt && IsBenignProcessName(processEvt.Caller.Image.Path);
    }

    /// <summary> True when the source or caller matches a benign entry whose directory was verified. </summary>
    private static bool IsVerifiedBenignCallingProcess(ProtectionEventBase evt) =>
        IsVerifiedBenignProcessName(evt.Source.Image.Path) ||
        (evt is ProcessProtectionEvent processEvt && IsVerifiedBenignProcessName(processEvt.Caller.Image.Path));

    private static bool IsVerifiedBenignProcessName(string? imagePath)
    {
        // A null path becomes an empty file name, which equals no entry name, so the non-null
        // assertion below holds whenever a name matches.
        var fileName = Path.GetFileName(imagePath ?? string.Empty);
        foreach (var benign in BenignCallingProcesses)
        {
            // Name-only entries are skipped here. They never count as verified.
            if (benign.AllowedDirectories != null && string.Equals(fileName, benign.Name, StringComparison.OrdinalIgnoreCase))
            {
                // The first entry with a matching name decides; later entries with the same name
                // are not consulted.
                return IsInAnyDirectory(imagePath!, benign.AllowedDirectories);
            }
        }

        return false;
    }

    private static bool IsBenignProcessName(string? imagePath)
    {
        var fileName = Path.GetFileName(imagePath ?? string.Empty);
        if (string.IsNullOrEmpty(fileName))
        {
            return false;
        }

        foreach (var benign in BenignCallingProcesses)
        {
            if (string.Equals(fileName, benign.Name, StringComparison.OrdinalIgnoreCase))
            {
                // A name-only entry matches in any location. Otherwise the image must sit directly
                // in an allowed directory.
                return benign.AllowedDirectories == null || IsInAnyDirectory(imagePath!, benign.AllowedDirectories);
            }
        }

        return false;
    }

    /// <summary> True when the image lies directly inside one of the allowed directories. </summary>
    private static bool IsInAnyDirectory(string imagePath, string[] allowedDirectories)
    {
        // Only the immediate parent folder counts; a subfolder of an allowed directory does not
        // match.
        var directory = Path.GetDirectoryName(imagePath);
        if (string.IsNullOrEmpty(directory))
        {
            return false;
        }

        foreach (var allowed in allowedDirectories)
        {
            // Trailing backslashes are trimmed on both sides, so "D\" equals "D".
            if (!string.IsNullOrEmpty(allowed) &&
                string.Equals(directory.TrimEnd('\\'), allowed.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary> 64- and 32-bit Program Files variants of a vendor directory. </summary>
    private static string[] ProgramFilesDirectories(string vendorRoot) => new[]
    {
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), vendorRoot),
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), vendorRoot),
    };

    /// <summary>
    /// True when <paramref name="imagePath"/> lies in (or under) one of the allowed directories.
    /// Unlike <see cref="IsInAnyDirectory"/>, nested paths match, and any failure to normalize a
    /// path simply does not match, so the caller falls back to normal forwarding.
    /// </summary>
    private static bool IsUnderAnyDirectory(string imagePath, string[] allowedDirectories)
    {
        string directory;
        try
        {
            // GetFullPath resolves ".." segments first, so "A\..\B\x.exe" is judged by B, not A.
            // The allowed entries are compared as given.
            directory = Path.GetDirectoryName(Path.GetFullPath(imagePath));
        }
        catch (Exception)
        {
            return false;
        }

        if (string.IsNullOrEmpty(directory))
        {
            return false;
        }

        directory = directory.TrimEnd('\\');

        foreach (var allowed in allowedDirectories)
        {
            // An empty entry would turn the prefix test into StartsWith("\"), which matches any
            // UNC-style path.
            if (string.IsNullOrEmpty(allowed))
            {
                continue;
            }

            var allowedFull = allowed.TrimEnd('\\');
            // The appended backslash keeps root "R" from matching a sibling folder such as "R2".
            if (string.Equals(directory, allowedFull, StringComparison.OrdinalIgnoreCase) ||
                directory.StartsWith(allowedFull + "\\", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Benign (process, right) pairs. Only applied to process events, and only when the
    /// event's requested access carries no tampering right beyond the allowed tampering rights - so
    /// real tampering is forwarded even from an otherwise-benign process.
    /// </summary>
    private static bool MatchesProcessBenignCombination(ProtectionEventBase evt)
    {
        var fileName = Path.GetFileName(evt.Source.Image.Path ?? string.Empty);
        // Masking first means bits outside TAMPERING_PROCESS_RIGHTS never block a match. Example:
        // 0x0C00 with allowed 0x0800 leaves tampering 0x0800, and 0x0800 & ~0x0800 = 0, so it
        // matches. 0x0801 leaves 0x0001 and does not match.
        var tamperingRights = evt.RequestedAccess & TAMPERING_PROCESS_RIGHTS;

        if (string.IsNullOrEmpty(fileName))
        {
            return false;
        }

        foreach (var combination in ProcessBenignCombinations)
        {
            // Only the source image is tested here, never the caller of a process event.
            if (string.Equals(fileName, combination.ProcessName, StringComparison.OrdinalIgnoreCase) &&
                (tamperingRights & ~combination.AllowedTamperingRights) == 0 &&
                IsUnderAnyDirectory(evt.Source.Image.Path, combination.AllowedDirectories))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary> Access bits that can mean real tampering, per event type. </summary>
    private static uint GetTamperingAccessMask(ProtectionEventType eventType) =>
        eventType switch
        {
            ProtectionEventType.Process => TAMPERING_PROCESS_RIGHTS,
            _                           => TAMPERING_FILE_RIGHTS,   // FileSystem
        };

    /// <summary> A benign calling process: its name, and directories its image must lie in (null = any). </summary>
    private sealed class BenignCallingProcess
    {
        /// <summary>
        /// Null directories mark a name-only entry, which matches a process of that name anywhere.
        /// </summary>
        public BenignCallingProcess(string name) : this(name, null) { }

        public BenignCallingProcess(string name, string[] allowedDirectories)
        {
            Name = name;
            AllowedDirectories = allowedDirectories;
        }

        public string Name { get; }
        public string[] AllowedDirectories { get; }
    }

    /// <summary>
    /// A benign (process, right) pair: the image must lie in/under one of the directories,
    /// and the request's tampering part must fit within the allowed rights. Extra non-benign bits
    /// (e.g. PROCESS_CREATE_THREAD, PROCESS_TERMINATE) veto the rule - those are tampering.
    /// </summary>
    private sealed class BenignAccessCombination
    {
        public BenignAccessCombination(string processName, uint allowedTamperingRights, string[] allowedDirectories)
        {
            ProcessName = processName;
            AllowedTamperingRights = allowedTamperingRights;
            AllowedDirectories = allowedDirectories;
        }

        public string ProcessName { get; }
        public uint AllowedTamperingRights { get; }
        public string[] AllowedDirectories { get; }
    }
}
