using System.Threading.Tasks;

namespace DorlaTor.Core.Ipc.Service;

/// <summary>
/// Tells whether the device posture check already ran for the signed-in user.
/// </summary>
public interface IDpcInformerSvc
{
    Task<bool> IsDpcCheckPerformedForUser();

    Task SetDpcCheckPerformedForUser(bool performed);
}
