/*
 * Plain confirmation dialog in which every public property forwards to a ConfirmationDialogVm
 * built from managers resolved from the application service provider. The window itself only adds
 * UI automation IDs and lifecycle logging. Unlike the code-entry dialog, its view model is built
 * without an error callback, and there is no countdown or input locking.
 */
using System;
using System.Windows;
using System.Windows.Automation;
using Microsoft.Extensions.DependencyInjection;
using NLog;
using DorlaTor.ViewModel.DependenciesManagers;
using DorlaTor.ViewModel;
using WindowDiagnostics;

namespace DorlaTor.Views;

/// <summary>
///     Interaction logic for ConfirmationDialogWindow.xaml
/// </summary>
public partial class ConfirmationDialogWindow : Window
{
    private static readonly Logger _logger = LogManager.GetCurrentClassLogger();
    private readonly ConfirmationDialogVm _vm;

    public string HeaderText
    {
        get => _vm.HeaderText;
        set => _vm.HeaderText = value;
    }

    public string BodyText
    {
        get => _vm.BodyText;
        set => _vm.BodyText = value;
    }
    
    /// <summary>
    /// The value is stored on the view model only; the window changes no element itself.
    /// </summary>
    public bool ShowCode
    {
        get => _vm.ShowCode;
        set => _vm.ShowCode = value;
    }

    public ConfirmationDialogVm.ConfirmationDialogType DialogType
    {
        get => _vm.DialogType;

        // Only Exit and Logout assign an automation ID, which UI automation clients use
        // to find the window. Other types leave the current ID unchanged.
        set
        {
            _vm.DialogType = value;
            switch (value)
            {
                case ConfirmationDialogVm.ConfirmationDialogType.Exit:
                    AutomationProperties.SetAutomationId(this, "QuitConfirmationDialog");
                    break;
                case ConfirmationDialogVm.ConfirmationDialogType.Logout:
                    AutomationProperties.SetAutomationId(this, "SignOutConfirmationDialog");
                    break;
            }
        }
    }

    public ConfirmationDialogWindow()
    {
        InitializeComponent();
        // GetRequiredService throws if either manager is not registered, so the window cannot be
        // built without both.
        _vm = new ConfirmationDialogVm(WpfApplication.GetServiceProvider().GetRequiredService<ExternalDependenciesManager>(),
            WpfApplication.GetServiceProvider().GetRequiredService<StaticDependenciesManager>());
        DataContext = _vm;
        _logger.Info($"Confirmation dialog created. {WindowStateReader.DescribeWindowState()}");
    }
    
    protected override void OnClosed(EventArgs e)
    {
        // The base handler runs first, and then the close is logged with the current window-state
        // description.
        base.OnClosed(e);
        _logger.Info($"Confirmation dialog closed. {WindowStateReader.DescribeWindowState()}");
    }
}
