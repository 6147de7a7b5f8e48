using System;
using System.Threading.Tasks;

namespace DorlaTor.ViewModel.ExternalModulesWrappers
{
    /// <summary>
    /// Represents an Application.Current.Dispatcher wrapper.
    /// </summary>
    public interface IApplicationDispatcherWrapper
    {
        /// <summary>
        /// Executes the specified delegate asynchronously on the thread the Dispatcher is associated with.
        /// </summary>
        /// <param name="method">A delegate to a method that takes parameters specified in args, which is pushed onto the Dispatcher event queue.</param>
        /// <param name="args">An array of objects to pass as arguments to the given method. Can be null.</param>
        /// <returns>An object that represents operation that is added to the event queue.</returns>
        Task BeginInvoke(Delegate method, params object[] args);

        /// <summary>
        /// Execute the specified delegate synchronously on the thread the Dispatcher is associated with.
        /// </summary>
        /// <param name="action">Action to perform on the UI thread.</param>
        void Invoke(Action action);

        /// <summary>
        /// Returns true if the calling thread is the Dispatcher thread.
        /// </summary>
        /// <returns>true if the calling thread is the Dispatcher thread; false otherwise.</returns>
        bool CheckAccess();

        /// <summary>
        /// Executes the specified delegate asynchronously on the thread the Dispatcher is associated with.
        /// </summary>
        /// <param name="action">Action to perform on the UI thread.</param>
        Task InvokeAsync(Action action);
    }
}
