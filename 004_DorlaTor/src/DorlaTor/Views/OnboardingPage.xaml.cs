/*
 * Onboarding page whose title comes from the skin's short display name, and whose view model is
 * built with the external and internal dependency managers taken from the application's service
 * provider.
 */
using Microsoft.Extensions.DependencyInjection;
using DorlaTor.Helpers;
using DorlaTor.Messages;
using DorlaTor.SkinManagement;
using DorlaTor.ViewModel;
using DorlaTor.ViewModel.DependenciesManagers;
using System.Windows.Controls;

namespace DorlaTor.Views
{
    /// <summary>
    /// Interaction logic for OnboardingPage.xaml
    /// </summary>
    public partial class OnboardingPage : Page
    {
        #region Construction and lifetime management

        public OnboardingPage()
        {
            InitializeComponent();
            Title = SkinManager.Default.AppDispNameShort;
            DataContext = new OnboardingPageVm(WpfApplication.GetServiceProvider().GetRequiredService<ExternalDependenciesManager>(), WpfApplication.GetServiceProvider().GetRequiredService<InternalDependenciesManager>());
        }
        #endregion
    }
}
