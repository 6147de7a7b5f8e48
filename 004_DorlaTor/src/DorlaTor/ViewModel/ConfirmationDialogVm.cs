/*
 * View model for a confirmation dialog that covers exit, sign-out and uninstall, where some of
 * these actions are guarded by a code the user must type. The view binds the header and body text,
 * ShowCode, InputCode and the two commands. Each change to InputCode re-evaluates whether
 * ConfirmCommand can run. Confirming dispatches on DialogType, and the outcome is published by
 * setting DialogResult. Localized labels are re-announced whenever LanguageManager switches
 * culture, and wrong-code messages go through an optional callback passed to the second
 * constructor.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using NLog;
using DorlaTor.Languages;
using DorlaTor.ViewModel.DependenciesManagers;
using DorlaTor.ViewModel.ExternalModulesWrappers;
using DorlaTor.ViewModel.Wrappers.StaticModulesWrappers;
using System;
using WindowDiagnostics;

namespace DorlaTor.ViewModel
{
    public class ConfirmationDialogVm : ViewModelBase
    {
        /// <summary>
        /// Exit and Logout act on confirm directly; ExitWithCode, LogoutWithCode and Uninstall
        /// first require InputCode to equal OriginalCode.
        /// </summary>
        public enum ConfirmationDialogType
        {
            Exit,
            Logout,
            ExitWithCode,
            LogoutWithCode,
            Uninstall
        };

        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();
        private IApplicationWrapper _application;
        private IAppCommandsWrapper _appCommands;
        private RelayCommand _cancelCommand;
        private RelayCommand _confirmCommand;
        /// <summary>
        /// Null until the user decides; false after Cancel and true after a confirmed action.
        /// </summary>
        private bool? _dialogResult;
        private string _headerText;
        private string _bodyText;
        private bool _showCode;
        private ConfirmationDialogType _dialogType;
        /// <summary>
        /// The expected code that the typed InputCode must match exactly.
        /// </summary>
        private string _originalCode;
        private string _inputCode;
        private bool _canConfirm;
        /// <summary>
        /// Optional callback taking a show flag and a number of seconds; it stays null with the
        /// first constructor, in which case ShowErrorMsg does nothing.
        /// </summary>
        private Action<bool, int> _showErrorCodeMsg;

        /// <summary>
        /// Gets the CancelCommand.
        /// </summary>
        public RelayCommand CancelCommand
        {
            get
            {
                return _cancelCommand;
            }

            set
            {
                if (Equals(_cancelCommand, value))
                {
                    return;
                }

                _cancelCommand = value;
                RaisePropertyChanged("CancelCommand");
            }
        }


        /// <summary>
        /// Gets the ConfirmCommand.
        /// </summary>
        public RelayCommand ConfirmCommand
        {
            get
            {
                return _confirmCommand;
            }

            set
            {
                if (Equals(_confirmCommand, value))
                {
                    return;
                }

                _confirmCommand = value;
                RaisePropertyChanged("ConfirmCommand");
            }
        }

        public bool? DialogResult
        {
            get
            {
                return _dialogResult;
            }

            set
            {
                if(DialogResult == value)
                {
                    return;
                }

                _dialogResult = value;
                RaisePropertyChanged("DialogResult");
            }
        }

        public string HeaderText
        {
            get
            {
                return _headerText;
            }

            set
            {
                if (string.Equals(_headerText, value, StringComparison.Ordinal) )
                {
                    return;
                }

                _headerText = value;
                RaisePropertyChanged("HeaderText");
            }
        }

        public string BodyText
        {
            get
            {
                return _bodyText;
            }

            set
            {
                if (string.Equals(_bodyText, value, StringComparison.Ordinal))
                {
                    return;
                }

                _bodyText = value;
                RaisePropertyChanged("BodyText");
            }
        }

        public bool ShowCode 
        {
            get
            {
                return _showCode;
            }

            set
            {
                if(_showCode == value)
                {
                    return;
                }

                _showCode = value;
                RaisePropertyChanged("ShowCode");
            }
        }

        public ConfirmationDialogType DialogType
        {
            get
            {
                return _dialogType;
            }

            set
            {
                if (_dialogType == value)
                {
                    return;
                }

                _dialogType = value;
                RaisePropertyChanged("DialogType");
            }
        }

        public string OriginalCode
        {
            get
            {
                return _originalCode;
            }

            set
            {
                if (string.Equals(_originalCode, value, StringComparison.Ordinal))
                {
                    return;
                }

                _originalCode = value;
                RaisePropertyChanged("OriginalCode");
            }
        }

        public string InputCode
        {
            get
            {
                return _inputCode;
            }

            set
            {
                if (string.Equals(_inputCode, value, StringComparison.Ordinal))
                {
                    return;
                }

                // The field is stored before OnInputCodeChanged runs, because that method reads
                // InputCode.
                _inputCode = value;

                OnInputCodeChanged();
                RaisePropertyChanged("InputCode");
            }
        }

        /// <summary>
        /// Get-only wrappers over localized resources; ChangeLanguage raises their change
        /// notifications so bindings re-read them in the new culture.
        /// </summary>
        public string Confirmation_Quit => Resources.Confirmation_Quit;
        public string Confirmation_SignOut => Resources.Confirmation_SignOut;
        public string Confirmation_Uninstall => Resources.Confirmation_Uninstall;

        public string Confirmation_HeaderText => Resources.Confirmation_HeaderText;
        public string Confirmation_EnterCode => Resources.Confirmation_EnterCode;
        public string Confirmation_IncorrectCode => Resources.Confirmation_IncorrectCode;
        public string Confirmation_Cancel => Resources.Confirmation_Cancel;

        public ConfirmationDialogVm(ExternalDependenciesManager externalDependenciesManager,
            StaticDependenciesManager staticDependenciesManager): base()
        {
            // ChangeLanguage then runs on every later language switch raised by LanguageManager.
            LanguageManager.LanguageChanged += ChangeLanguage;
            _application = externalDependenciesManager.Application;
            _appCommands = staticDependenciesManager.AppCommands;
            // Confirm starts enabled here, so a plain Exit or Logout dialog can be confirmed
            // without any typed code.
            _canConfirm = true;
            Init();
        }

        public ConfirmationDialogVm(Action<bool, int> _showErrorCodeMsg, ExternalDependenciesManager externalDependenciesManager,
            StaticDependenciesManager staticDependenciesManager) : base()
        {
            LanguageManager.LanguageChanged += ChangeLanguage;
            _application = externalDependenciesManager.Application;
            _appCommands = staticDependenciesManager.AppCommands;
            Init();
            // _canConfirm stays false with this constructor, so ConfirmCommand is disabled until
            // InputCode becomes non-empty. The callback is stored after Init, which does not use
            // it.
            this._showErrorCodeMsg = _showErrorCodeMsg;
        }

        public void ChangeLanguage(string cultureCode)
        {
            // The culture is set before the notifications so the re-read resource strings come
            // from the new language.
            LanguageManager.SetThreadCulture(cultureCode);
            RaisePropertyChanged("Confirmation_Quit");
            RaisePropertyChanged("Confirmation_SignOut");
            RaisePropertyChanged("Confirmation_Uninstall");
            RaisePropertyChanged("Confirmation_HeaderText");
            RaisePropertyChanged("Confirmation_EnterCode");
            RaisePropertyChanged("Confirmation_IncorrectCode");
            RaisePropertyChanged("Confirmation_Cancel");
        }


        protected  void Init()
        {
            CancelCommand = new RelayCommand(() => SetDialogResultCancel());
            // CanExecute reads _canConfirm, so every change to that field must be followed by
            // RaiseCanExecuteChanged.
            ConfirmCommand = new RelayCommand(() => SetDialogResultConfirm(), () => _canConfirm);
        }

        private void OnInputCodeChanged()
        {
            // Clearing the input disables confirm and passes show=false with zero seconds to the
            // error callback.
            if(InputCode.Length == 0)
            {
                _canConfirm = false;
                ShowErrorMsg(false, 0);
            }
            else
            {
                _canConfirm = true;
            }

            ConfirmCommand.RaiseCanExecuteChanged();
        }

        /// <summary>
        /// Cancel needs no code check, and CancelCommand has no CanExecute, so it is always
        /// enabled.
        /// </summary>
        private void SetDialogResultCancel()
        {
            DialogResult = false;
        }

        private void SetDialogResultConfirm()
        {
            // For Exit and Logout, DialogResult is set before the action. The code-checked cases
            // set it only after a match and after the action, so a wrong code leaves the dialog
            // undecided.
            switch (DialogType)
            {
                case ConfirmationDialogType.Exit:
                    DialogResult = true;
                    Exit();
                    break;

                case ConfirmationDialogType.Logout:
                    DialogResult = true;
                    // Sign-out is started without awaiting, so the dialog result does not wait for
                    // it to finish.
                    _ = _appCommands.SignOutAsync(null, true);
                    break;

                case ConfirmationDialogType.LogoutWithCode:
                    LogoutWithCode();
                    break;

                case ConfirmationDialogType.ExitWithCode:
                    ExitWithCode();
                    break;

                case ConfirmationDialogType.Uninstall:
                    Uninstall();
                    break;

                default:
                    break;
            }
        }

        private void LogoutWithCode()
        {
            if (CodeComparisonAndShowErrorMsgWhenIncorrectCode())
            {
                _ = _appCommands.SignOutAsync(null, true);
                DialogResult = true;
            }
        }

        private void ExitWithCode()
        {
            if (CodeComparisonAndShowErrorMsgWhenIncorrectCode())
            {
                Exit();
                DialogResult = true;
            }
        }

        private bool CodeComparisonAndShowErrorMsgWhenIncorrectCode()
        {
            var retVal = false;
            // String == is exact and case-sensitive, for example "1234" and "1234 " do not match.
            if (InputCode == OriginalCode)
            {
                retVal = true;
            }
            else if(InputCode != null && InputCode.Length > 0)
            {
                // A wrong non-empty code shows the error through the callback, with 30 as the
                // seconds argument.
                ShowErrorMsg(true, 30);
            }
            return retVal;
        }

        private void ShowErrorMsg(bool show, int sec)
        {
            if(_showErrorCodeMsg != null)
            {
                _showErrorCodeMsg(show, sec);
            }
        }

        private void Exit()
        {
            // Quit runs first, then the window state is logged and the main window closed; the
            // null-conditional skips Close when there is no main window.
            _appCommands.Quit(true, true);
            _logger.Info("Main window close requested after the user confirmed exit. " + WindowStateReader.DescribeWindowState());
            _application.MainWindow?.Close();
        }

        private void Uninstall()
        {
            // No uninstall work happens here: a matching code only sets DialogResult to true, and
            // a mismatch leaves it unchanged.
            if (CodeComparisonAndShowErrorMsgWhenIncorrectCode())
            {
                DialogResult = true;
            }
        }
    }
}
