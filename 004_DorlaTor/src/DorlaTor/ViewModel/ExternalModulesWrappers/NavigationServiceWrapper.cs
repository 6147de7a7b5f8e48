/*
 * Wraps a WPF NavigationService that is supplied from outside, exposing its LoadCompleted event
 * and type-based page navigation through an interface.
 */
using System.Windows.Controls;
using System.Windows.Navigation;
using NavigationExtensions;

namespace DorlaTor.ViewModel.ExternalModulesWrappers;

public class NavigationServiceWrapper : INavigationServiceWrapper
{
    readonly NavigationService _navigationService;

    public NavigationServiceWrapper(NavigationService navigationService)
    {
        _navigationService = navigationService;
    }

    public event LoadCompletedEventHandler LoadCompleted
    {
        add => _navigationService.LoadCompleted += value;
        remove => _navigationService.LoadCompleted -= value;
    }

    /// <summary>
    /// Passes the target page type and optional state to the NavigateTo extension and returns its
    /// result unchanged. TPage is constrained to Page.
    /// </summary>
    public bool Navigate<TPage>(object? navigationState = null) where TPage : System.Windows.Controls.Page
    {
        return NavigationServiceExtensions.NavigateTo<TPage>(_navigationService, navigationState);
    }
}
