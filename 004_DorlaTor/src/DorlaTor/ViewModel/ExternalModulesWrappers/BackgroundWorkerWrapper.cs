/*
 * Hides a single BackgroundWorker behind an interface. Its events and properties pass straight
 * through, so a consumer can be given a substitute. DoWork runs on a thread-pool thread, and
 * RunWorkerCompleted and ProgressChanged are raised on the synchronization context captured when
 * the work starts.
 */
using System.ComponentModel;

namespace DorlaTor.ViewModel.ExternalModulesWrappers;

public class BackgroundWorkerWrapper : IBackgroundWorkerWrapper
{
    private readonly BackgroundWorker _worker;
    
    /// <summary>
    /// Instance factory: it returns a separate new wrapper with its own worker and leaves the
    /// wrapper it is called on unchanged.
    /// </summary>
    public IBackgroundWorkerWrapper Create(bool workerSupportsCancellation)
    {
        return new BackgroundWorkerWrapper()
        {
            WorkerSupportsCancellation = workerSupportsCancellation,
        };
    }

    public BackgroundWorkerWrapper()
    {
        _worker = new BackgroundWorker();
    }
    
    /// <summary>
    /// Handlers are attached directly to the inner worker, so removing them works only with the
    /// same delegate instance.
    /// </summary>
    public event DoWorkEventHandler DoWork
    {
        add => _worker.DoWork += value;
        remove => _worker.DoWork -= value;
    }
    
    public event RunWorkerCompletedEventHandler RunWorkerCompleted
    {
        add => _worker.RunWorkerCompleted += value;
        remove => _worker.RunWorkerCompleted -= value;
    }

    public bool IsBusy => _worker.IsBusy;
    
    public bool WorkerReportsProgress
    {
        get => _worker.WorkerReportsProgress;
        set => _worker.WorkerReportsProgress = value;
    }

    public bool WorkerSupportsCancellation
    {
        get => _worker.WorkerSupportsCancellation;
        set => _worker.WorkerSupportsCancellation = value; 
    }
    
    public event ProgressChangedEventHandler ProgressChanged
    {
        add => _worker.ProgressChanged += value;
        remove => _worker.ProgressChanged -= value;
    }
    
    /// <summary>
    /// BackgroundWorker throws InvalidOperationException if this is called while IsBusy is true, so
    /// one wrapper cannot run two jobs at once.
    /// </summary>
    public void RunWorkerAsync(object argument)
    {
        _worker.RunWorkerAsync(argument);
    }

    public void RunWorkerAsync()
    {
        _worker.RunWorkerAsync();
    }
}
