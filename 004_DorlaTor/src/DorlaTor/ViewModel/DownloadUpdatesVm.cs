/*
 * Drives a dialog that downloads and installs an application update through IPC calls to a
 * separate updates service. The install command either starts a manual downgrade or runs a
 * background task that deletes any earlier installer, starts the download, and then runs the
 * updater. Progress arrives through the IAgentUpdatesCallback subscription. The boolean flags
 * `IsReady`, `IsDownloading` and `IsInstalling` control which commands can run. Work that finishes
 * on background threads returns to the UI thread through the dispatcher. A successful update or
 * downgrade shuts the application down; a failure or cancellation resets the dialog to its ready
 * state.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Threading;
using NLog;
using DorlaTor.Core;
using DorlaTor.Core.Ipc.Service;
using DorlaTor.Core.Misc;
using DorlaTor.Core.NamedPipesIpc;
using DorlaTor.Core.WebApiInterface;
using DorlaTor.Languages;
using DorlaTor.SkinManagement;
using DorlaTor.ViewModel.DependenciesManagers;
using DorlaTor.ViewModel.ExternalModulesWrappers;

namespace DorlaTor.ViewModel
{
    /// <summary>
    /// Registered with the IPC call invoker as the `IAgentUpdatesCallback` receiver, so the service
    /// can push download progress into this view model.
    /// </summary>
    public class DownloadUpdatesVm : ViewModelBase, IAgentUpdatesCallback
    {
        #region Fields

        static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        IApplicationWrapper _application;
        AppHostContracts.IAppServices _applicationServices;
        ISkinManager _skinManager;
        IApplicationDispatcherWrapper _applicationDispatcher;
        Info.IAppContext _applicationInfo;

        private bool _isReady;
        public bool IsReady
        {
            get => _isReady;
            set
            {
                if (_isReady == value) return;
                _isReady = value;
                RaisePropertyChanged();
            }
        }

        private bool _isDownloading;
        public bool IsDownloading
        {
            get => _isDownloading;
            set
            {
                if (_isDownloading == value) return;
                _isDownloading = value;
                RaisePropertyChanged();
            }
        }

        private bool _isInstalling;
        public bool IsInstalling
        {
            get => _isInstalling;
            set
            {
                if (_isInstalling == value) return;
                _isInstalling = value;
                RaisePropertyChanged();
            }
        }

        private string _errorText;
        public string ErrorText
        {
            get => _errorText;
            set
            {
                if (string.Equals(_errorText, value, StringComparison.Ordinal)) return;
                _errorText = value;
                RaisePropertyChanged();
            }
        }

        private string _downloadStatusText;
        public string DownloadStatusText
        {
            get => _downloadStatusText;
            set
            {
                if (string.Equals(_downloadStatusText, value, StringComparison.Ordinal)) return;
                _downloadStatusText = value;
                RaisePropertyChanged();
            }
        }

        private string _installCommandText;
        public string InstallCommandText
        {
            get => _installCommandText;
            set
            {
                if (string.Equals(_installCommandText, value, StringComparison.Ordinal)) return;
                _installCommandText = value;
                RaisePropertyChanged();
            }
        }

        private string _updateVersionText;
        public string UpdateVersionText
        {
            get => _updateVersionText;
            set
            {
                if (string.Equals(_updateVersionText, value, StringComparison.Ordinal)) return;
                _updateVersionText = value;
                RaisePropertyChanged();
            }
        }

        private string _cancelCommandText;
        public string CancelCommandText
        {
            get => _cancelCommandText;
            set
            {
                if (string.Equals(_cancelCommandText, value, StringComparison.Ordinal)) return;
                _cancelCommandText = value;
                RaisePropertyChanged();
            }
        }
        /// <summary>
        /// Set once a cancel request has been sent for the running download; it blocks repeat
        /// cancel requests and tells the next download to subscribe to the callback hub again.
        /// </summary>
        private bool _cancelled;
        private string _updateVersionHeader;
        public string UpdateVersionHeader {
            get => _updateVersionHeader;
            private set {
                if (string.Equals(_updateVersionHeader, value, StringComparison.Ordinal)) return;
                _updateVersionHeader = value;
                RaisePropertyChanged();
            }
        }
        double _downloadProgress;
        public double DownloadProgress {
            get => _downloadProgress;
            set {
                // Returns only when the new value equals the stored one; any change raises
                // notification and also rewrites `DownloadStatusText` as a formatted percentage.
                if (!(_downloadProgress != value)) return;
                _downloadProgress = value;
                RaisePropertyChanged();
                DownloadStatusText = string.Format(Resources.DownloadingPercentFormat, value);
            }
        }

        public RelayCommand CancelCommand
        {
            get => _cancelCommand;
            set
            {
                if (Equals(_cancelCommand, value)) return;
                _cancelCommand = value;
                RaisePropertyChanged();
            }
        }

        public RelayCommand InstallCommand
        {
            get => _installCommand;
            set
            {
                if (Equals(_installCommand, value)) return;
                _installCommand = value;
                RaisePropertyChanged();
            }
        }

        readonly IClientCallInvoker _callInvoker;

        #endregion Fields

        private bool? _dialogResult;
        public bool? DialogResult
        {
            get => _dialogResult;
            set
            {
                if (Equals(DialogResult, value)) return;
                _dialogResult = value;
                RaisePropertyChanged();
            }
        }

        RelayCommand _cancelCommand;
        RelayCommand _installCommand;

        public DownloadUpdatesVm(ExternalDependenciesManager externalDependenciesManager
            , InternalDependenciesManager internalDependenciesManager)
        {
            Languages.LanguageManager.LanguageChanged += ChangeLanguage;
            _application = externalDependenciesManager.Application;
            _skinManager = internalDependenciesManager.SkinManager;
            _applicationServices = internalDependenciesManager.ApplicationServices;
            _applicationDispatcher = externalDependenciesManager.ApplicationDispatcher;
            _applicationInfo = internalDependenciesManager.ApplicationInfo;
            // The dialog starts in the ready state: nothing is downloading, so the install command
            // is enabled.
            IsReady = true;
            IsDownloading = false;
            _callInvoker = _applicationServices.IpcCallInvoker;
            // Creates the per-user "Updates" application data folder if it does not exist yet, so
            // it is there before any update step runs.
            var updatesDir = DorlaTorProcess.GetAppDataDirectory("Updates");
            if (!Directory.Exists(updatesDir))
            {
                Directory.CreateDirectory(updatesDir);
            }
            
            UpdateVersionHeader = string.Format(Resources.UpdateHeaderFormat, _skinManager.AppDispNameShort);
            UpdateVersionText = string.Format(Resources.Update_Available_TextFormat, WebApi.AppConfig.LatestVersion);
            CancelCommandText = Resources.Cancel;
            InstallCommandText = Resources.Download;

            // Cancel is disabled once installing starts, and Install is disabled while
            // downloading; every later change to these flags is followed by
            // `RaiseCanExecuteChanged` so bound controls query these predicates again.
            CancelCommand = new RelayCommand(CancelCommandImpl, () => !IsInstalling);
            InstallCommand = new RelayCommand(InstallCommandImpl, () =>!IsDownloading);
        }

        public void ChangeLanguage(string cultureCode)
        {
            // Sets the thread culture first, so every `Resources` lookup below returns text in the
            // new language.
            LanguageManager.SetThreadCulture(cultureCode);
            UpdateVersionHeader = string.Format(Resources.UpdateHeaderFormat, _skinManager.AppDispNameShort);
            UpdateVersionText =
                string.Format(Resources.Update_Available_TextFormat, WebApi.AppConfig.LatestVersion);
            CancelCommandText = Resources.Cancel;
            InstallCommandText = Resources.Download;
            ErrorText = Resources.ErrorDownloadingUpdate;
            DownloadStatusText = string.Format(Resources.DownloadingPercentFormat, DownloadProgress);
            
            // The setters skip notification when the string is unchanged, so these explicit raises
            // make bindings refresh even when a text is the same in both languages.
            RaisePropertyChanged(nameof(UpdateVersionHeader));
            RaisePropertyChanged(nameof(UpdateVersionText));
            RaisePropertyChanged(nameof(CancelCommandText));
            RaisePropertyChanged(nameof(InstallCommandText));
            RaisePropertyChanged(nameof(ErrorText));
            RaisePropertyChanged(nameof(DownloadStatusText));
        }

        #region IAgentUpdatesCallback Implementation

        /// <summary>
        /// Called by the service for each progress report; the value becomes `DownloadProgress`,
        /// which in turn updates the status text.
        /// </summary>
        public void OnDowloadProgress(short progress)
        {
            UpdateDownloadProgress(progress);
        }

        #endregion IAgentUpdatesCallback Implementation

        public void ReconnectHubIfNeeded()
        {
            // Subscribes this instance again after an earlier cancellation, so progress callbacks
            // reach the dialog during the new download.
            _callInvoker.Subscribe(typeof(IAgentUpdatesCallback), this);
        }

        public void DisconnectHub()
        {
            try
            {
                // Unsubscribe failures are only logged, so tearing down the dialog does not throw.
                _callInvoker.Unsubscribe(typeof(IAgentUpdatesCallback), this);
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "Failed to unsubscribe from IAgentUpdatesCallback hub");
            }
        }

        void UpdateDownloadProgress(short progress)
        {
            DownloadProgress = progress;
        }

        void SwitchToDownloading()
        {
            // When called from a background task, this queues the same method on the dispatcher
            // and returns; the body below then runs on the UI thread, where bound properties and
            // commands are updated.
            if (ScheduleOnUiThread(SwitchToDownloading)) return;
            IsReady = false;
            IsDownloading = true;
            InstallCommandText = Resources.Downloading;
            UpdateVersionText = Resources.Update_InstallInProgressWarning_Text;
            // Lets the Install button see that `IsDownloading` is now true and disable itself.
            InstallCommand.RaiseCanExecuteChanged();
        }

        void SwitchToNormal()
        {
            if (ScheduleOnUiThread(SwitchToNormal)) return;
            IsReady = true;
            IsDownloading = false;
            IsInstalling = false;
            InstallCommandText = Resources.Download;
            // The status text is cleared but `DownloadProgress` keeps its last value, which
            // matters for the next download start.
            DownloadStatusText = string.Empty;
            UpdateVersionText = string.Format(Resources.Update_Available_TextFormat, WebApi.AppConfig.LatestVersion);
            InstallCommand.RaiseCanExecuteChanged();
            CancelCommand.RaiseCanExecuteChanged();
        }

        void OnDownloadCanceled()
        {
            Logger.Info("Download canceled");
            SwitchToNormal();
        }

        void OnDownloadException(Exception ex)
        {
            Logger.Error(ex, "Error downloading update");
            // The error text is set before the reset, and the reset leaves it in place, so the
            // dialog still shows the failure after returning to the ready state.
            ErrorText = Resources.ErrorDownloadingUpdate;
            SwitchToNormal();
        }

        void InstallUpdate()
        {
            // Runs on the UI thread through `Invoke`, so the continuation scheduler below captures
            // the UI synchronization context.
            DownloadStatusText = Resources.InstallingUpdate;
            InstallCommandText = Resources.Installing;
            IsInstalling = true;
            CancelCommand.RaiseCanExecuteChanged();
            // Because of that context, `Finish` runs on the UI thread and can shut down the
            // application or reset the dialog directly.
            _callInvoker.ExecuteCallAsync<bool>(typeof(IAgentUpdatesSvc), nameof(IAgentUpdatesSvc.ExecuteUpdater), true)
                .ContinueWith(Finish, TaskScheduler.FromCurrentSynchronizationContext());
        }

        void CancelCommandImpl()
        {
            Logger.Trace($"{nameof(CancelCommandImpl)}() Start");
            if (IsDownloading)
            {
                // A second click during the same download is ignored once a cancel request has
                // been sent.
                if (_cancelled) return;
                DownloadStatusText = Resources.Cancelling;
                _cancelled = true;
                var cancelTask = _callInvoker.ExecuteCallAsync(typeof(IAgentUpdatesSvc), nameof(IAgentUpdatesSvc.CancelDownloadUpdateTask));
                try
                {
                    // Blocks until the service has acknowledged the cancel request; an exception
                    // from the call is logged and not rethrown.
                    cancelTask.Wait();
                }
                catch (Exception ex)
                {
                    Logger.Warn(ex, $"{nameof(CancelCommandImpl)}() got exception");
                }
            }
            else
            {
                // With no download running, Cancel closes the dialog with a negative result.
                DialogResult = false;
            }
            Logger.Trace($"{nameof(CancelCommandImpl)}() Finish");
        }

        private void InstallCommandImpl()
        {
            Logger.Trace($"{nameof(InstallCommandImpl)}() Start");
            // This guard and the command's can-execute predicate both prevent a second concurrent
            // download.
            if (IsDownloading)
            {
                Logger.Trace($"{nameof(InstallCommandImpl)}() download has been started.s Finish");
                return;
            }

            // When the service's latest version is one the current version may downgrade to, the
            // downgrade path replaces the download.
            if (DowngradeRequested())
            {
                StartDowngrade();
                return;
            }

            // Example: after a failed download stopped at 40, `DownloadProgress = 0` is a change,
            // so the status text is immediately overwritten with the 0% format; on the first run
            // the progress is already 0, so the plain "Downloading" text stays until the first
            // callback.
            SwitchToDownloading();
            DownloadStatusText = Resources.Downloading;
            DownloadProgress = 0;
            // The flag is captured before it is reset, so the background task knows whether the
            // previous download was cancelled and it must subscribe again.
            var wasCancelled = _cancelled;
            _cancelled = false;
            Task.Run(async () =>
            {
                Logger.Trace("Download Task Start");
                try
                {
                    if (wasCancelled)
                    {
                        ReconnectHubIfNeeded();
                    }

                    // Removes any earlier installer file before a new download starts.
                    await _callInvoker.ExecuteCallAsync(typeof(IAgentUpdatesSvc), nameof(IAgentUpdatesSvc.DeleteDownloadedInstaller));

                    Logger.Trace("Start Download");
                    await _callInvoker.ExecuteCallAsync<bool>(typeof(IAgentUpdatesSvc), nameof(IAgentUpdatesSvc.StartDownloadUpdateTask), false);
                    Logger.Trace("Download completed");
                    // The updater call starts on the UI thread only after the download call has
                    // completed without throwing.
                    _applicationDispatcher.Invoke(InstallUpdate);
                }
                catch (Exception ex) when (ex is ObjectDisposedException || ex is OperationCanceledException)
                {
                    // Local disposal or cancellation of the IPC call counts as a user cancel and
                    // is not reported as an error.
                    OnDownloadCanceled();
                }
                catch (IpcMethodThrownException ipcException)
                {
                    // Exceptions thrown inside the service arrive wrapped, so a remote
                    // cancellation is recognized only by the thrown type's name.
                    if (ipcException.ThrownExceptionTypeName == nameof(OperationCanceledException))
                    {
                        OnDownloadCanceled();
                    }
                    else
                    {
                        OnDownloadException(ipcException);
                    }
                }
                catch (Exception ex)
                {
                    OnDownloadException(ex);
                }
                Logger.Trace("Download Task Finish");
            });
            Logger.Trace($"{nameof(InstallCommandImpl)}() Finish");
        }

        bool DowngradeRequested()
        {
            // Returns false when `AppConfig` is null or `LatestVersion` does not parse as a
            // `Version`, so those cases fall through to a normal download.
            return Version.TryParse(WebApi.AppConfig?.LatestVersion, out var latestVersion) &&
                VersionHelper.CanDowngradeTo(_applicationInfo.CurrentAppVersion, latestVersion);
        }

        void StartDowngrade()
        {
            SwitchToDownloading();
            // Marking the dialog as installing disables Cancel for the whole downgrade.
            IsInstalling = true;
            CancelCommand.RaiseCanExecuteChanged();

            Task.Run(async () =>
            {
                try
                {
                    var started = await _callInvoker.ExecuteCallAsync<bool>(typeof(IAgentUpdatesSvc), nameof(IAgentUpdatesSvc.StartManualDowngrade));
                    if (started)
                    {
                        Logger.Info("Exiting for downgrade");
                        // A started downgrade exits the application on the UI thread, with exit
                        // code 0.
                        _applicationDispatcher.Invoke(() => _application.Shutdown(0));
                    }
                    else
                    {
                        Logger.Error("Manual downgrade was not started by the service");
                        _applicationDispatcher.Invoke(() => { ErrorText = Resources.ErrorInstallingUpdate; });
                        // `SwitchToNormal` moves itself onto the UI thread, so it is safe to call
                        // from this background task.
                        SwitchToNormal();
                    }
                }
                catch (Exception ex)
                {
                    OnDownloadException(ex);
                }
            });
        }

        bool ScheduleOnUiThread(Action action)
        {
            // Returns false on the UI thread, so the caller runs its work inline there; otherwise
            // the action is queued asynchronously and the caller must return.
            if (_applicationDispatcher.CheckAccess()) return false;
            _applicationDispatcher.BeginInvoke(action);
            return true;
        }

        void Finish(Task<bool> task)
        {
            // A faulted updater call has a non-null `Exception`, so `Result` is read only when the
            // call did not fault; a false result from the service also lands in the error branch.
            if (task.Exception == null && task.Result)
            {
                Logger.Info("Exiting for self update");
                _application.Shutdown(0);
            }
            else
            {
                ErrorText = Resources.ErrorInstallingUpdate;
                Logger.Error("Installer returned false");
                SwitchToNormal();
            }
        }
    }
}
