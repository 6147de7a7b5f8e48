/*
 * Backs a two-choice confirmation dialog whose texts come from the TrustedNetworkConfirmation
 * resources. The Cancel command sets DialogResult to false and the Confirm command sets it to
 * true, so the view can close and report the choice. The constructor subscribes to the static
 * LanguageManager.LanguageChanged event before Init creates the commands. The text properties read
 * Resources on each get, so ChangeLanguage only needs to raise notifications. The static event
 * keeps a reference to the instance until Dispose detaches it.
 */
using System;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using DorlaTor.Languages;

namespace DorlaTor.ViewModel
{
    public class TrustedNetworkConfirmationDialogVm : ViewModelBase, IDisposable
    {
        private bool _disposed = false;
        RelayCommand _cancelCommand;
        RelayCommand _confirmCommand;
        bool? _dialogResult;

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

        public RelayCommand ConfirmCommand
        {
            get => _confirmCommand;
            set
            {
                if (Equals(_confirmCommand, value)) return;
                _confirmCommand = value;
                RaisePropertyChanged(nameof(ConfirmCommand));
            }
        }

        public bool? DialogResult
        {
            get => _dialogResult;
            set
            {
                // Null means no choice has been made yet. Each command moves it to a fixed value,
                // and setting the same value again raises nothing.
                if (Nullable.Equals(DialogResult, value)) return;
                _dialogResult = value;
                RaisePropertyChanged(nameof(DialogResult));
            }
        }

        public string TrustedNetworkConfirmation_Title => Resources.TrustedNetworkConfirmation_Title;
        public string TrustedNetworkConfirmation_Body => Resources.TrustedNetworkConfirmation_Body;
        public string TrustedNetworkConfirmation_ConnectAnyway => Resources.TrustedNetworkConfirmation_ConnectAnyway;
        public string TrustedNetworkConfirmation_Cancel => Resources.TrustedNetworkConfirmation_Cancel;

        public TrustedNetworkConfirmationDialogVm()
        {
            LanguageManager.LanguageChanged += ChangeLanguage;
            Init();
        }

        void ChangeLanguage(string cultureCode)
        {
            LanguageManager.SetThreadCulture(cultureCode);

            RaisePropertyChanged(nameof(TrustedNetworkConfirmation_Title));
            RaisePropertyChanged(nameof(TrustedNetworkConfirmation_Body));
            RaisePropertyChanged(nameof(TrustedNetworkConfirmation_ConnectAnyway));
            RaisePropertyChanged(nameof(TrustedNetworkConfirmation_Cancel));
        }

        void Init()
        {
            // The false argument is MvvmLight's keepTargetAlive flag, so the commands hold their
            // handlers weakly.
            CancelCommand = new RelayCommand(SetDialogResultCancel, false);
            ConfirmCommand = new RelayCommand(SetDialogResultConfirm, false);
        }

        void SetDialogResultCancel()
        {
            DialogResult = false;
        }

        void SetDialogResultConfirm()
        {
            DialogResult = true;
        }

        #region Dispose

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // The _disposed flag makes repeated Dispose calls harmless, and calls with disposing
            // false do nothing.
            if (!_disposed && disposing)
            {
                LanguageManager.LanguageChanged -= ChangeLanguage;

                _disposed = true;
            }
        }

        #endregion
    }
}
