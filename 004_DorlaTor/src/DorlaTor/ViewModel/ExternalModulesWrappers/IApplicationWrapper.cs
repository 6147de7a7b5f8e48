using System.Windows;
using System.Windows.Threading;

namespace DorlaTor.ViewModel.ExternalModulesWrappers
{
    /// <summary>
    /// Represents an 
    /// </summary>
    public interface IApplicationWrapper
    {
        /// <summary>
        /// Gets the Dispatcher for this Application.
        /// </summary>
        Dispatcher Dispatcher { get; }
        //
        // Summary:
        //     Gets or sets the System.Windows.Window object that was first created in this
        //     application. This is considered the "main" window of the application.
        //
        // Returns:
        //     A System.Windows.Window object that represents the "main" window of the application.
        Window MainWindow { get; }

        /// <summary>
        /// Shutdown the application.
        /// </summary>
        /// <param name="exitCode">Application exit code.</param>
        void Shutdown(int exitCode = 0);

        /// <summary>
        /// Extracts a value from the <see cref="ResourceDictionary"/> corresponding to the specified key.
        /// </summary>
        /// <param name="key">The key that corresponds to the value to find.</param>
        /// <returns>The value corresponding to the specified key.</returns>
        object? GetResource(string key);
    }
}
