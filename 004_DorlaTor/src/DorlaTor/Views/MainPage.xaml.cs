/*
 * Builds the main page around one MainPageVm cached in the application settings. It is created on
 * first use with a new VpnNetworks and three resolved dependency managers. Every page instance
 * registers that view model with Store and binds it.
 */
using System.Windows.Controls;
using Ace;
using Microsoft.Extensions.DependencyInjection;
using DorlaTor.SkinManagement;
using DorlaTor.ViewModel.DependenciesManagers;
using DorlaTor.Core.Ipc.Model;
using DorlaTor.ViewModel;

namespace DorlaTor.Views;

/// <summary>
///     Interaction logic for MainPage.xaml
/// </summary>
public partial class MainPage : Page
{
    public MainPage()
    {
        if (WpfApplication.GetInstance().GetAppSettings().MainPageVm == null)
        {
            WpfApplication.GetInstance().GetAppSettings().MainPageVm = new MainPageVm(
                new VpnNetworks(),
                WpfApplication.GetServiceProvider().GetRequiredService<ExternalDependenciesManager>(),
                WpfApplication.GetServiceProvider().GetRequiredService<StaticDependenciesManager>(),
                WpfApplication.GetServiceProvider().GetRequiredService<InternalDependenciesManager>(),
                null,
                false);
        }
        var mainPageVm = WpfApplication.GetInstance().GetAppSettings().MainPageVm;
        Store.Set(mainPageVm);
        // DataContext is set before InitializeComponent, so the view model is already in place
        // when the XAML elements are created.
        DataContext = mainPageVm;
        InitializeComponent();
        Title = SkinManager.Default.AppNameLong;
    }
}
