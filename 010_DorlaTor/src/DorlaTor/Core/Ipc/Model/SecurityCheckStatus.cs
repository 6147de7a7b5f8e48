namespace DorlaTor.Core.Ipc.Model;

/// <summary>
/// Progress and outcome of the device posture check.
/// </summary>
public enum SecurityCheckStatus
{
    None = 0,
    NotStarted,
    NotRequired,
    NotSelected,
    NotPerformed,
    NotNeededForSpecificSignIn,
    Pending,
    PendingForUser,
    InProgress,
    Checking,
    Running,
    Loading,
    StartedAndDidNotCompleteYet,
    Completed,
    Passed,
    Succeeded,
    Success,
    Ok,
    Compliant,
    Failed,
    DpcFailed,
    TotalFail,
    ComplianceFailed,
    PostureNonCompliant,
    VerificationFailed,
    Canceled,
    Disabled,
    Unknown
}
