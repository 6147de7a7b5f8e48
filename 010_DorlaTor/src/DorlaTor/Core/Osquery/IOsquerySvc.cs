using System.Threading.Tasks;

namespace DorlaTor.Core.Osquery
{
    /// <summary>
    /// Runs the device posture (DPC) bundle's osquery checks for a client over local IPC, and keeps
    /// whether the check already ran for the signed-in user.
    /// </summary>
    public interface IOsquerySvc
    {
        /// <summary>
        /// Runs the bundle given as its JSON (<see cref="DpcData"/>) and returns its result.
        /// </summary>
        Task<DpcResult> ProcessDpcBundle(string certId);

        Task<bool> IsDpcCheckPerformedForUser();

        Task SetDpcCheckPerformedForUser(bool performed);
    }
}
