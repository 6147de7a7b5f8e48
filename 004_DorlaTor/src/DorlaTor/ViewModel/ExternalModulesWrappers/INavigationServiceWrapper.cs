using System.Windows.Controls;
using System.Windows.Navigation;

namespace DorlaTor.ViewModel.ExternalModulesWrappers
{
    /// <summary>
    /// Represents an <see cref="NavigationService"/> wrapper.
    /// </summary>
    public interface INavigationServiceWrapper
    {
        /// <summary>
        /// Occurs when the content that is being navigated to has been asynchronously loaded but
        /// not yet processed and shown.
        /// </summary>
        event LoadCompletedEventHandler LoadCompleted;

        /// <summary>
        /// Requests navigation to the content located at the specified source.
        /// </summary>
        /// <typeparam name="TPage">Passed type must indicate a type of <see cref="Page"/>.
        /// If the page type is not found an attampt to load the page implicitly and is not
        /// guaranteed to succeed.</typeparam>
        /// <param name="navigationState"><see cref="AppNavigationState"/> to be passed to the target page.</param>
        bool Navigate<TPage>(object navigationState = null) where TPage : Page;
    }
}
