using System.Threading;
using System.Threading.Tasks;

namespace SignInClient
{
    /// <summary>
    /// Turns the SWG sign-in on or off for a user, tenant and installation. SwgManager implements
    /// it; the China connectivity manager re-signs around an environment switch.
    /// </summary>
    public interface ISignInClient
    {
        Task SignInAsync(bool enable, string userId, string tenantId, string installationId, CancellationToken ct);
    }
}
