/*
 * Hosts the update-download screen. The constructor builds a DownloadUpdatesVm from two dependency
 * managers taken from the application service provider, asks it to reconnect its hub, and binds it
 * as DataContext. Closing the window disconnects the hub again, so each window instance brackets
 * one reconnect and one disconnect. Both creation and closing are logged with a window-state
 * description.
 */
using System;
using System.Windows;
using Microsoft.Extensions.DependencyInjection;
using NLog;
using DorlaTor.ViewModel.DependenciesManagers;
using DorlaTor.ViewModel;
using WindowDiagnostics;

namespace DorlaTor.Views;

/// <summary>
///     Interaction logic for AutoUpdateWindow.xaml
/// </summary>
public partial class AutoUpdateWindow : Window
{
    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

    private readonly DownloadUpdatesVm _downloadUpdatesVm;

    public AutoUpdateWindow()
    {
        InitializeComponent();
        var vm = new DownloadUpdatesVm(
            WpfApplication.GetServiceProvider().GetRequiredService<ExternalDependenciesManager>(),
            WpfApplication.GetServiceProvider().GetRequiredService<InternalDependenciesManager>());

        vm.ReconnectHubIfNeeded();

        _downloadUpdatesVm = vm;
        DataContext = vm;
        Logger.Info($"Auto-update window created. {WindowStateReader.DescribeWindowState()}");
    }

    protected override void OnClosed(EventArgs e)
    {
        base.OnClosed(e);
        _downloadUpdatesVm.DisconnectHub();
        Logger.Info($"Auto-update window closed. {WindowStateReader.DescribeWindowState()}");
    }
}
