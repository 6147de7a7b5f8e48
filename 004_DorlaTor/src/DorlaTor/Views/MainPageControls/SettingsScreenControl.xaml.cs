/*
 * Builds the settings screen and gives it the application-wide settings page view model. That view
 * model is created on first use from three dependency managers taken from the service provider and
 * reused by every later instance of this control.
 */
using System.Windows;
using System.Windows.Controls;

using DorlaTor.ViewModel;
using DorlaTor.ViewModel.DependenciesManagers;
using Zenrora.Helpers;
using Zenrora.View.Helpers;
using DorlaTor.Views.Helpers;
using ClearSettings.DataAccess;
using System.ComponentModel;
using Ace;
using DorlaTor.Languages;
using Microsoft.Extensions.DependencyInjection;
namespace DorlaTor.Views.MainPageControls
{
    /// <summary>
    /// Interaction logic for SettingsScreenControl.xaml
    /// </summary>
    public partial class SettingsScreenControl : UserControl
    {
        public SettingsScreenControl()
        {
            InitializeComponent();

            // In the designer there is no running application or service provider, so setup stops
            // once the XAML has loaded.
            if (DesignerProperties.GetIsInDesignMode(this))
                return;

            // GetRequiredService throws if any of the three managers is not registered.
            if (WpfApplication.GetInstance().GetAppSettings().GetSettingsPage() == null)
                WpfApplication.GetInstance().GetAppSettings().SetSettingsPage(new SettingsPageVm(WpfApplication.GetServiceProvider().GetRequiredService<ExternalDependenciesManager>(),
                                                              WpfApplication.GetServiceProvider().GetRequiredService<StaticDependenciesManager>(),
                                                              WpfApplication.GetServiceProvider().GetRequiredService<InternalDependenciesManager>()));

            var viewModel = WpfApplication.GetInstance().GetAppSettings().GetSettingsPage();
            Store.Set(viewModel);
            this.DataContext = viewModel;
        }
    }
}
