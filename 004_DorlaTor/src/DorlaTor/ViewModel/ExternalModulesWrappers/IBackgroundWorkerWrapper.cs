using System.ComponentModel;

namespace DorlaTor.ViewModel.ExternalModulesWrappers
{
    /// <summary>
    /// Represents an <see cref="BackgroundWorker"/> wrapper.
    /// </summary>
    public interface IBackgroundWorkerWrapper
    {
        /// <summary>
        ///  Raised when you call the <see cref="RunWorkerAsync"/> method.
        /// </summary>
        event DoWorkEventHandler DoWork;

        /// <summary>
        /// Raised when the background operation has completed, has been canceled, or has raised an exception.
        /// </summary>
        event RunWorkerCompletedEventHandler RunWorkerCompleted;

        /// <summary>
        /// Raised when you call the ReportProgress method.
        /// </summary>
        event ProgressChangedEventHandler ProgressChanged;

        /// <summary>
        /// Creates an instance of an <seealso cref="IBackgroundWorkerWrapper"/> object.
        /// </summary>
        /// <param name="workerSupportsCancellation">Inidicates if this worker supports cancellation or not.</param>
        IBackgroundWorkerWrapper Create(bool workerSupportsCancellation);

        /// <summary>
        /// Starts execution of a background operation.
        /// </summary>
        void RunWorkerAsync();

        /// <summary>
        /// Starts execution of a background operation.
        /// </summary>
        /// <param name="argument">A parameter for use by the background operation to be executed in the
        /// <see cref="BackgroundWorker.DoWork"/> event handler.</param>
        void RunWorkerAsync(object argument);

        /// <summary>
        /// Gets whether the <see cref="BackgroundWorker"/> is currently running an asynchronous operation. 
        /// </summary>
        bool IsBusy { get; }

        /// <summary>
        /// Gets or sets whether the <seealso cref="BackgroundWorker"/> can report progress updates.
        /// </summary>
        bool WorkerReportsProgress { get; set; }

        /// <summary>
        /// Gets or sets whether the <seealso cref="BackgroundWorker"/> supports asynchronous cancellation.
        /// </summary>
        bool WorkerSupportsCancellation { get; set; }
    }
}
