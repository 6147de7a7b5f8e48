/*
 * Contract for a trusted-network confirmation dialog that returns a nullable dialog result.
 */
using System.Windows;

namespace DorlaTor.ViewModel.ExternalModulesWrappers
{
    public interface ITrustedNetworkDialogService
    {
        bool? ShowTrustedNetworkConfirmation(bool isQuickAccess);
    }
}
