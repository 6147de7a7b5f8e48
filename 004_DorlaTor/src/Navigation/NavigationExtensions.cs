/*
 * Adds NavigationService helpers that navigate to a page by its type, mapping the type to a XAML
 * file under /Views.
 */
using System;
using System.Runtime.CompilerServices;
using System.Windows.Controls;
using System.Windows.Navigation;

namespace Navigation
{
    public static class NavigationExtensions
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool NavigateTo<TPage>(this NavigationService navigationService, object targetState = null) where TPage : Page
        {
            return navigationService.NavigateToViewByType(typeof(TPage), targetState);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool NavigateToViewByType(this NavigationService navigationService, Type type, object targetState = null)
        {
            // Only the short type name is used, so a page class SettingsPage maps to
            // /Views/SettingsPage.xaml whatever its namespace. targetState is passed on as
            // navigation state.
            return navigationService.Navigate(new Uri("/Views/" + type.Name + ".xaml", UriKind.Relative), targetState);
        }
    }
}
