/*
 * A quick-access login page that shares one LoginPageVm stored in the app settings. The first
 * construction creates that view model with three dependency managers and IsQuickAccess set; later
 * constructions reuse it and re-enable its navigation event. The shared instance becomes the
 * DataContext before the markup loads.
 */
using System.Windows.Controls;
using Microsoft.Extensions.DependencyInjection;
using DorlaTor.SkinManagement;
using DorlaTor.ViewModel;
using DorlaTor.ViewModel.DependenciesManagers;

namespace DorlaTor.Views.QuickAccess
{
    /// <summary>
    /// Interaction logic for QuickAccessLoginPage.xaml
    /// </summary>
    public partial class QuickAccessLoginPage : Page
    {
        public QuickAccessLoginPage()
        {
            // Because the view model is kept in the settings, it and its state outlive a single
            // page instance.
            if (WpfApplication.GetInstance().GetAppSettings().GetLoginPageVm() == null)
            {
                WpfApplication.GetInstance().GetAppSettings().SetLoginPageVm(new LoginPageVm(WpfApplication.GetServiceProvider().GetRequiredService<ExternalDependenciesManager>(),
                    WpfApplication.GetServiceProvider().GetRequiredService<StaticDependenciesManager>(),
                    WpfApplication.GetServiceProvider().GetRequiredService<InternalDependenciesManager>())
                {
                    IsQuickAccess = true
                });
            }
            else
            {
                // Reusing the stored instance needs its navigation event switched back on before
                // the page works with it again.
                WpfApplication.GetInstance().GetAppSettings().GetLoginPageVm().EnableNavigationEvent();
            }
            DataContext = WpfApplication.GetInstance().GetAppSettings().GetLoginPageVm();
            InitializeComponent();
            // The title is assigned after InitializeComponent, so it takes precedence over any
            // Title given in the markup.
            Title = SkinManager.Default.AppDispNameShort;
        }
    }
}
