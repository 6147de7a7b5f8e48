/*
 * Code-behind for the onboarding page; its constructor only loads the XAML, and the hosting window
 * supplies the data context.
 */
using System.Windows;
using System.Windows.Controls;

namespace DorlaTor.Views.QuickAccess
{
    /// <summary>
    /// Interaction logic for QuickAccessOnboardingPage.xaml
    /// </summary>
    public partial class QuickAccessOnboardingPage : Page
    {
        public QuickAccessOnboardingPage()
        {
            InitializeComponent();
        }
    }
}
