/*
 * Builds the login page and keeps one LoginPageVm in the application settings, so later page
 * instances reuse it instead of creating a new one. A reused view model has EnableNavigationEvent
 * called before binding. A new one is created from three resolved dependency managers.
 */
using System.Windows.Controls;
using Microsoft.Extensions.DependencyInjection;
using DorlaTor.SkinManagement;
using DorlaTor.ViewModel.DependenciesManagers;
using DorlaTor.ViewModel;

namespace DorlaTor.Views;

/// <summary>
///     Interaction logic for LoginPage.xaml
/// </summary>
public partial class LoginPage : Page
{
    public LoginPage()
    {
        InitializeComponent();
        Title = SkinManager.Default.AppDispNameShort;
        if (WpfApplication.GetInstance().GetAppSettings().LoginPageVm == null)
        {
            WpfApplication.GetInstance().GetAppSettings().LoginPageVm = new LoginPageVm(
                WpfApplication.GetServiceProvider().GetRequiredService<ExternalDependenciesManager>(),
                WpfApplication.GetServiceProvider().GetRequiredService<StaticDependenciesManager>(),
                WpfApplication.GetServiceProvider().GetRequiredService<InternalDependenciesManager>());
        }
        else
        {
            WpfApplication.GetInstance().GetAppSettings().LoginPageVm.EnableNavigationEvent();
        }
        // The view model is read back from settings so both branches bind the same stored
        // instance.
        DataContext = WpfApplication.GetInstance().GetAppSettings().LoginPageVm;
    }
}
