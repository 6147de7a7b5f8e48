/*
 * Drives the troubleshooting window that collects diagnostic logs through the application services
 * and shows progress and outcome to bound views. The constructor takes the services from the
 * dependencies manager, and Init sets the starting state (in progress, initializing text, Cancel
 * caption) and creates the commands. Run then attaches the status and completion handlers and
 * starts collection. Status updates replace StatusText, and the completion handler moves the view
 * model into a success, failure or canceled state, which the derived ShowCloseButton and
 * CollectLogsTitle follow. The one Cancel command cancels while collection runs and closes the
 * dialog afterwards.
 */
using System;
using System.Diagnostics;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using DorlaTor.Core.Ipc.Model;
using DorlaTor.Core.SupportTools;
using DorlaTor.Languages;
using DorlaTor.ViewModel.DependenciesManagers;

namespace DorlaTor.ViewModel
{
    public class TroubleshootingWindowVm : ViewModelBase, IDisposable
    {
        /// <summary>
        /// Set from the dependencies manager in the constructor and used by Run and
        /// CancelCommandImpl; Dispose checks it for null before detaching handlers.
        /// </summary>
        private AppHostContracts.IAppServices AppServices;
        private bool _disposed = false;
        /// <summary>
        /// Set only by a successful completion and null otherwise, so in every other case the Open
        /// Folder command does nothing.
        /// </summary>
        private string _folderPath;
        RelayCommand _cancelCommand;
        RelayCommand _openFileCommand;
        RelayCommand _openFolderCommand;
        /// <summary>
        /// Null while no result has been chosen. Cancel after collection ends sets it to true, and
        /// a Canceled completion sets it to false.
        /// </summary>
        bool? _dialogResult;
        string _zipFileName;
        string _closeButtonText;
        string _statusText;
        bool _isInProgress;
        bool _isCollectionFailed;
        bool _isCollectionSucceeded;

        public RelayCommand CancelCommand
        {
            get => _cancelCommand;
            set
            {
                if (Equals(_cancelCommand, value)) return;
                _cancelCommand = value;
                RaisePropertyChanged(nameof(CancelCommand));
            }
        }

        public RelayCommand OpenFileCommand
        {
            get => _openFileCommand;
            set
            {
                if (Equals(_openFileCommand, value)) return;
                _openFileCommand = value;
                RaisePropertyChanged(nameof(OpenFileCommand));
            }
        }

        public RelayCommand OpenFolderCommand
        {
            get => _openFolderCommand;
            set
            {
                if (Equals(_openFolderCommand, value)) return;
                _openFolderCommand = value;
                RaisePropertyChanged(nameof(OpenFolderCommand));
            }
        }

        public bool? DialogResult
        {
            get => _dialogResult;
            set
            {
                // Nullable.Equals treats two nulls as equal and null as unequal to any value, so
                // only a real change raises the event.
                if (Nullable.Equals(DialogResult, value)) return;
                _dialogResult = value;
                RaisePropertyChanged(nameof(DialogResult));
            }
        }

        public string ZipFileName
        {
            get => _zipFileName;
            set
            {
                if (string.Equals(_zipFileName, value, StringComparison.Ordinal)) return;
                _zipFileName = value;
                RaisePropertyChanged(nameof(ZipFileName));
            }
        }

        public string CloseButtonText
        {
            get => _closeButtonText;
            set
            {
                if (string.Equals(_closeButtonText, value, StringComparison.Ordinal)) return;
                _closeButtonText = value;
                RaisePropertyChanged(nameof(CloseButtonText));
            }
        }

        public string StatusText
        {
            get => _statusText;
            set
            {
                if (string.Equals(_statusText, value, StringComparison.Ordinal)) return;
                _statusText = value;
                RaisePropertyChanged(nameof(StatusText));
            }
        }

        public bool IsInProgress
        {
            get => _isInProgress;
            set
            {
                if (_isInProgress == value) return;
                _isInProgress = value;
                RaisePropertyChanged(nameof(IsInProgress));
            }
        }

        public bool IsCollectionFailed
        {
            get => _isCollectionFailed;
            set
            {
                if (_isCollectionFailed == value) return;
                _isCollectionFailed = value;
                // ShowCloseButton and CollectLogsTitle are computed from this flag, so their
                // notifications are raised along with it.
                RaisePropertyChanged(nameof(ShowCloseButton));
                RaisePropertyChanged(nameof(CollectLogsTitle));
                RaisePropertyChanged(nameof(IsCollectionFailed));
            }
        }

        public bool IsCollectionSucceeded
        {
            get => _isCollectionSucceeded;
            set
            {
                if (_isCollectionSucceeded == value) return;
                _isCollectionSucceeded = value;
                RaisePropertyChanged(nameof(ShowCloseButton));
                RaisePropertyChanged(nameof(CollectLogsTitle));
                RaisePropertyChanged(nameof(IsCollectionSucceeded));
            }
        }

        /// <summary>
        /// True once collection ends in success or failure. A canceled run sets neither flag and
        /// closes through DialogResult instead.
        /// </summary>
        public bool ShowCloseButton => IsCollectionSucceeded || IsCollectionFailed;

        public string CollectLogsTitle
        {
            get
            {
                // Success is checked first, so if both flags were set the completed title would
                // win. With neither set, the default collect-logs title is returned.
                if (IsCollectionSucceeded)
                {
                    return Resources.Troubleshooting_CollectLogsCompleted_Title;
                }
                else if (IsCollectionFailed)
                {
                    return Resources.Troubleshooting_NewCollectLogsFailed_Title;
                }

                return Resources.Troubleshooting_NewCollectLogs_Title;
            }
        }

        /// <summary>
        /// These are read from Resources on each get with no backing field, so a change
        /// notification makes bindings fetch the current resource value again.
        /// </summary>
        public string PleaseDontCloseText => Resources.PleaseDontCloseText;
        public string LogCollectionSuccessText => Resources.LogCollectionSuccessText;
        public string LogCollectionFailedText => Resources.LogCollectionFailedText;
        public string UnableToUploadText => Resources.UnableToUploadText;
        public string PleaseEmailItToText => Resources.PleaseEmailItToText;
        public string UploadSuccessText => Resources.UploadSuccessText;
        public string CloseButtonForText => Resources.CloseButtonForText;
        public string OpenFolderButtonText => Resources.OpenFolderButtonText;

        private Exception _error;
        public Exception Error
        {
            get => _error;

            set
            {
                if (Equals(_error, value)) return;
                _error = value;
                RaisePropertyChanged(nameof(Error));
            }
        }

        public TroubleshootingWindowVm(DependenciesManagers.InternalDependenciesManager internalDependenciesManager)
        {
            // Collection does not start here; it waits until Run is called.
            AppServices = internalDependenciesManager.ApplicationServices;
            Init();
        }

        public void ChangeLanguage(string cultureCode)
        {
            // The culture is switched first, and then each text property is announced so bound
            // views read it again.
            LanguageManager.SetThreadCulture(cultureCode);

            RaisePropertyChanged(nameof(CollectLogsTitle));
            RaisePropertyChanged(nameof(StatusText));
            RaisePropertyChanged(nameof(CloseButtonText));
            RaisePropertyChanged(nameof(PleaseDontCloseText));
            RaisePropertyChanged(nameof(LogCollectionSuccessText));
            RaisePropertyChanged(nameof(LogCollectionFailedText));
            RaisePropertyChanged(nameof(UnableToUploadText));
            RaisePropertyChanged(nameof(PleaseEmailItToText));
            RaisePropertyChanged(nameof(UploadSuccessText));
            RaisePropertyChanged(nameof(CloseButtonForText));
            RaisePropertyChanged(nameof(OpenFolderButtonText));
        }

        public void Run()
        {
            var request = new CollectLogsRequest();
            // The yyyyMMddHHmmss format gives a 14-digit local timestamp with one-second
            // resolution, so two requests started within the same second share an id.
            request.RequestId = DateTime.Now.ToString("yyyyMMddHHmmss");

            // Both handlers are attached before StartLogCollection, so events raised as soon as
            // collection begins are not missed. Dispose detaches them.
            AppServices.UpdateLogsCollectionStatus += AppServices_UpdateStatus;
            AppServices.LogsCollectionCompletedStatus += AppServices_LogsCollectionCompletedStatus;
            AppServices.StartLogCollection(request, LogsCollectionMode.CliTroubleshoot);
        }

        protected void Init()
        {
            Error = null;

            // Starting in progress makes CancelCommandImpl cancel the collection rather than close
            // the window.
            IsInProgress = true;
            StatusText = Resources.TroubleshootingInitializing;
            CloseButtonText = Resources.Cancel;

            // The false argument is MvvmLight's keepTargetAlive flag, so each command refers to
            // its handler weakly.
            CancelCommand = new RelayCommand(CancelCommandImpl, false);
            OpenFolderCommand = new RelayCommand(OpenFolderCommandImpl, false);

            // Subscribes to its own notifications so the derived title and close-button properties
            // follow the two collection flags.
            this.PropertyChanged += TroubleshootingWindowVm_PropertyChanged;
        }

        private void OpenFolderCommandImpl()
        {
            if(_folderPath != null)
            {
                // Starts Explorer with the folder path as its argument, which opens the folder
                // reported by the successful completion.
                Process.Start("explorer.exe", _folderPath);
            }
        }

        private void CancelCommandImpl()
        {
            // IsInProgress is true from Init until the completion handler clears it, so the same
            // button first cancels the collection and later closes the window.
            if (IsInProgress)
            {
                // This only requests cancellation. The window closes later, through the completion
                // handler, if the service then reports Canceled.
                AppServices.CancelLogCollection();
            }
            else
            {
                DialogResult = true;
            }
        }

        private void AppServices_UpdateStatus(string value)
        {
            // The raw status value is localized before it is shown.
            StatusText = LanguageManager.GetLocalizedString(value);
        }

        private void AppServices_LogsCollectionCompletedStatus(LogsCollectionCompletedArgs statusArgs)
        {
            // Cleared first, so from here on CancelCommand closes the window instead of
            // cancelling.
            IsInProgress = false;
            StatusText = string.Empty;

            if (statusArgs.LogCollectionCompletedStatus == LogCollectionCompletedStatus.Success)
            {
                IsCollectionSucceeded = true;
                CloseButtonText = Resources.Close;
                // Kept for OpenFolderCommandImpl; this is the only place it is set.
                _folderPath = statusArgs.FolderPath;
            }
            else if (statusArgs.LogCollectionCompletedStatus == LogCollectionCompletedStatus.Canceled)
            {
                // A canceled run closes the dialog with a false result instead of showing an
                // outcome page.
                DialogResult = false;
            }
            else
            {
                // Any status other than Success or Canceled counts as failure, and the reported
                // file name is exposed through ZipFileName.
                ZipFileName = statusArgs.FileName;
                IsCollectionFailed = true;
            }
        }

        #region Dispose

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // The _disposed flag makes repeated calls harmless, and calls with disposing false do
            // nothing.
            if (!_disposed && disposing)
            {
                LanguageManager.LanguageChanged -= ChangeLanguage;
                if (AppServices != null)
                {
                    // Detaching removes the services' references to this instance's handlers, so a
                    // disposed view model no longer receives status or completion events.
                    AppServices.UpdateLogsCollectionStatus -= AppServices_UpdateStatus;
                    AppServices.LogsCollectionCompletedStatus -= AppServices_LogsCollectionCompletedStatus;
                }

                _disposed = true;
            }
        }

        #endregion

        #region Property refreshing

        /// <summary>
        /// Raising CollectLogsTitle and ShowCloseButton re-enters this handler with those names,
        /// which fail the test below, so the handler does not recurse.
        /// </summary>
        private void TroubleshootingWindowVm_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Refresh ShowCloseButton and CollectLogsTitle when either IsCollectionSucceeded or IsCollectionFailed changes
            if (e.PropertyName == nameof(IsCollectionSucceeded) || e.PropertyName == nameof(IsCollectionFailed))
            {
                RaisePropertyChanged(nameof(CollectLogsTitle));
                RaisePropertyChanged(nameof(ShowCloseButton));
            }
        }

        #endregion Property refreshing
    }
}
