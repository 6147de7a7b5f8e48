/*
 * Navigates a WPF NavigationService to a page chosen by its type. The type's simple name is turned
 * into a relative pack URI under /Views, so a page class only works here if its XAML sits at
 * /Views/<ClassName>.xaml.
 */
using System;
using System.Windows.Controls;
using System.Windows.Navigation;

namespace DorlaTor.NavigationExtensions
{
    public static class NavigationServiceExtensions
    {
        #region Public Methods and Operators

        public static bool NavigateTo<TPage>(this NavigationService navigationService, object navigationState = null) where TPage : Page
        {
            return NavigateToType(navigationService, typeof(TPage), navigationState);
        }

        /// <summary>
        /// Only the type's Name is used, and namespaces are ignored, so MainPage maps to
        /// /Views/MainPage.xaml. The optional state object is passed on to Navigate, and its
        /// boolean result is returned.
        /// </summary>
        public static bool NavigateToType(this NavigationService navigationService, Type pageType, object navigationState = null)
        {
            return navigationService.Navigate(new Uri($"/Views/{pageType.Name}.xaml", UriKind.Relative), navigationState);
        }

        #endregion
    }
}
