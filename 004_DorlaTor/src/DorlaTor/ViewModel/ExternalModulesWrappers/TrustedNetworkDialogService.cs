/*
 * Each call builds a new trusted-network confirmation dialog, places it, and shows it modally,
 * returning its DialogResult.
 */
using System.Windows;
using DorlaTor.Views;

namespace DorlaTor.ViewModel.ExternalModulesWrappers;

public class TrustedNetworkDialogService : ITrustedNetworkDialogService
{
    private readonly IApplicationWrapper _application;

    public TrustedNetworkDialogService(IApplicationWrapper application)
    {
        _application = application;
    }

    public bool? ShowTrustedNetworkConfirmation(bool isQuickAccess)
    {
        var dialog = new TrustedNetworkConfirmationDialog();

        // Outside quick access, the dialog is owned by the main window and centred on it. In quick
        // access it has no owner and is shown topmost in the centre of the screen.
        if (!isQuickAccess)
        {
            dialog.Owner = _application.MainWindow;
            dialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }
        else
        {
            dialog.Topmost = true;
            dialog.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        }

        return dialog.ShowDialog();
    }
}
