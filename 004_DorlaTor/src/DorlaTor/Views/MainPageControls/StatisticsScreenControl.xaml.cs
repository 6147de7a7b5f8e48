/*
 * Creates the statistics view model on first use and keeps it on the shared app object, so later
 * instances of this control reuse it; then it seeds window visibility, registers the instance in
 * Store and binds it.
 */
using System.Windows;
using System.Windows.Controls;
using Ace;
using Microsoft.Extensions.DependencyInjection;
using DorlaTor.ViewModel;
using DorlaTor.ViewModel.ExternalModulesWrappers;

namespace DorlaTor.Views.MainPageControls;

public partial class StatisticsScreenControl : UserControl
{
    public StatisticsScreenControl()
    {
        InitializeComponent();
        // In the designer, stop after InitializeComponent so no services are resolved.
        if (System.ComponentModel.DesignerProperties.GetIsInDesignMode(this))
            return;

        // GetRequiredService throws if any of these services is unregistered.
        if (WpfApplication.GetInstance().GetApp().StatisticsPageVm is null)
        {
            WpfApplication.GetInstance().GetApp().StatisticsPageVm = new StatisticsPageVm(
                WpfApplication.GetServiceProvider().GetRequiredService<DorlaTor.Contracts.IVpnService>(),
                WpfApplication.GetServiceProvider().GetRequiredService<IApplicationDispatcherWrapper>(),
                WpfApplication.GetServiceProvider().GetRequiredService<Core.Ipc.Service.IStatisticsSvc>(),
                WpfApplication.GetServiceProvider().GetRequiredService<AppHostContracts.IAppServices>(),
                null,
                null);
        }

        var sem = WpfApplication.GetInstance().GetApp().StatisticsPageVm!;
        if (Application.Current?.MainWindow is { } mainWindow)
        {
            // A minimized or hidden main window counts as not visible; with no main window the
            // flag is left unset.
            sem.SetWindowVisible(mainWindow.IsVisible && mainWindow.WindowState != WindowState.Minimized);
        }

        Store.Set<StatisticsPageVm>(sem);

        DataContext = sem;
    }
}
