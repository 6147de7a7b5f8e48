/*
 * Drives a four-page onboarding screen. The view binds to SelectedPageIndex, to page strings read
 * from the localized Resources, and to the commands that Init creates. Paging moves forward
 * through NextPageCommand or jumps through ChangeTabCommand. Both go through the SelectedPageIndex
 * setter, which also refreshes NextButtonText so the last page shows the finish label. The flow is
 * left by navigating to LoginPage, by raising OnRequestClose in quick-access mode, or by signing
 * in through the browser and later passing the callback URL to CallbackReceived.
 */
using System;
using System.Windows;
using BrowserLauncher;
using GalaSoft.MvvmLight.Command;
using Reporting;
using DorlaTor.Core;
using DorlaTor.Core.Misc;
using DorlaTor.Core.WebApiForSmb;
using DorlaTor.SkinManagement;
using DorlaTor.ViewModel.DependenciesManagers;
using DorlaTor.ViewModel.ExternalModulesWrappers;
using DorlaTor.Views;
using Resources = DorlaTor.Languages.Resources;

namespace DorlaTor.ViewModel
{
    using EventReporting = global::Reporting.EventReporting; // the service's EventReporting namespace would hide the class here
    /// <summary>
    /// Implements INotifyPropertyChanged by hand, raising its events through the OnPropertyChanged
    /// pair at the end of the class.
    /// </summary>
    public class OnboardingPageVm : System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// Used for its MainWindow, which owns the confirmation dialog and is the window
        /// MinimizeCommand minimizes.
        /// </summary>
        private readonly IApplicationWrapper _application;
        /// <summary>
        /// Moves to LoginPage, either after the last onboarding page or when the sign-in callback
        /// arrives.
        /// </summary>
        private readonly INavigationServiceWrapper _navigationService;
        /// <summary>
        /// Supplies the title and body text for the exit confirmation, so that wording follows the
        /// active skin.
        /// </summary>
        private readonly ISkinManager _skinManager;

        #region Bindable Property

        private int _selectedPageIndex;
        public int SelectedPageIndex
        {
            get => _selectedPageIndex;
            // The equality guard stops repeated clicks on the current tab from raising events.
            // NextButtonText is notified as well because its value is computed from this index.
            set
            {
                if(_selectedPageIndex == value) return;
                _selectedPageIndex = value;
                OnPropertyChanged(nameof(NextButtonText));
                OnPropertyChanged(nameof(SelectedPageIndex));
            }
        }

        private bool _isQuickAccess;
        public bool IsQuickAccess
        {
            get => _isQuickAccess;
            set
            {
                if(_isQuickAccess == value) return;
                _isQuickAccess = value;
                OnPropertyChanged(nameof(IsQuickAccess));
            }
        }

        /// <summary>
        /// Raised when the last page is finished in quick-access mode, so the hosting window can
        /// close instead of navigating.
        /// </summary>
        public event EventHandler OnRequestClose;

        #endregion

        #region Command

        public RelayCommand LoginCommand { get; private set; }
        private RelayCommand<object> _changeTabCommand;
        public RelayCommand<object> ChangeTabCommand
        {
            get => _changeTabCommand;
            set
            {
                if(Equals(ChangeTabCommand, value)) return;
                _changeTabCommand = value;
                OnPropertyChanged(nameof(ChangeTabCommand));
            }
        }
        private RelayCommand _nextPageCommand;
        public RelayCommand NextPageCommand
        {
            get => _nextPageCommand;
            set
            {
                if(Equals(_nextPageCommand, value)) return;
                _nextPageCommand = value;
                OnPropertyChanged(nameof(NextPageCommand));
            }
        }

        private RelayCommand _exitCommand;
        public RelayCommand ExitCommand
        {
            get => _exitCommand;
            set
            {
                if(Equals(_exitCommand, value)) return;
                _exitCommand = value;
                OnPropertyChanged(nameof(ExitCommand));
            }
        }

        private RelayCommand _minimizeCommand;
        public RelayCommand MinimizeCommand
        {
            get => _minimizeCommand;
            set
            {
                if(Equals(_minimizeCommand, value)) return;
                _minimizeCommand = value;
                OnPropertyChanged(nameof(MinimizeCommand));
            }
        }
        #endregion

        #region onboarding strings
        // ===== PAGE 0 - SECURE REMOTE ACCESS (LPM) =====
        public string OnBoardingSecureRemoteAccess_Title => Resources.OnboardingSecureRemoteAccess_Title;
        public string OnBoardingSecureRemoteAccess_Content => Resources.OnboardingSecureRemoteAccess_Content;
        // ===== PAGE 1 - SECURE TRAFFIC =====
        public string OnBoardingTraffic_Title => Resources.OnboardingTraffic_Title;
        public string OnBoardingTraffic_Content => Resources.OnboardingTraffic_Content;
        // ===== PAGE 2 - PUBLIC WIFI PROTECTION =====
        public string OnBoardingWifi_Title => Resources.OnboardingWifi_Title;
        public string OnBoardingWifi_Content => Resources.OnboardingWifi_Content;
        // ===== PAGE 3 - EDGE SECURITY =====
        public string OnboardingEdgeSecurity_Title => Resources.OnboardingEdgeSecurity_Title;
        public string OnboardingEdgeSecurity_Content => Resources.OnboardingEdgeSecurity_Content;
        
        //button texts
        public string SignInButtonContent => Resources.SignInButton;
        public string OnBoarding_NextButton => Resources.OnBoarding_NextButton;
        public string OnBoarding_FinishButton => Resources.OnBoarding_FinishButton;
        // on boarding next button text based on selected page
        public string NextButtonText => SelectedPageIndex == 3 //selected page index -> 3 means 4th page..
            ? OnBoarding_FinishButton
            : OnBoarding_NextButton;
        #endregion
        
        #region Initialize / Deinitialize

        public OnboardingPageVm(ExternalDependenciesManager externalDependenciesManager,
            InternalDependenciesManager internalDependenciesManager)
        {
            _application = externalDependenciesManager.Application;
            _navigationService = externalDependenciesManager.NavigationService;
            _skinManager = internalDependenciesManager.SkinManager;

            // Commands are built inside Init, which is virtual so a derived class can change how
            // they are set up.
            Init();
        }

        /// <summary>
        /// Init Commands and Variables
        /// </summary>
        protected virtual void Init()
        {
            LoginCommand = new RelayCommand(ContinueToLogin);
            ChangeTabCommand = new RelayCommand<object>(ChangeTab);
            NextPageCommand = new RelayCommand(NextPage);
            ExitCommand = new RelayCommand(OpenExitWindow);
            MinimizeCommand = new RelayCommand(Minimize);
            // The field already defaults to 0, so the setter's guard returns early here and no
            // change notification fires.
            SelectedPageIndex = 0;
        }

        #endregion

        #region Private methods

        /// <summary>
        /// Shows a modal confirmation dialog centered over the main window and blocks until it
        /// closes. ShowDialog returns bool?, so a null result counts as false, the same as a
        /// decline.
        /// </summary>
        private bool OpenConfirmationWindow(ConfirmationDialogVm.ConfirmationDialogType dialogType, string title, string text)
        {
            var confirmationDialogWindow = new ConfirmationDialogWindow
            {
                Owner = _application.MainWindow,
                DialogType = dialogType,
                HeaderText = title,
                BodyText = text,
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            };

            var result = confirmationDialogWindow.ShowDialog();

            return result != null && result.Value;

        }
        /// <summary>
        /// The tab control passes its index as an object. Convert.ToInt32 accepts boxed numbers or
        /// numeric strings, so "2" selects page index 2, and a null gives 0.
        /// </summary>
        private void ChangeTab(object index)
        {
            SelectedPageIndex = Convert.ToInt32(index);
        }
        private void NextPage()
        {
            // Index 3 is the fourth and last page, matching the check in NextButtonText.
            if (SelectedPageIndex == 3)
            {
                if (IsQuickAccess)
                {
                    OnRequestClose?.Invoke(this, new EventArgs());
                }
                else
                {
                    // In normal mode onboarding ends on the login page. Returning here keeps the
                    // index at 3 instead of incrementing it.
                    _navigationService.Navigate<LoginPage>();
                    return;
                }
            }
            SelectedPageIndex += 1;

        }
        private void ContinueToLogin()
        {
            // The reporting call is not awaited, so opening the browser does not wait for it.
            EventReporting.ReportEventAsync(Core.EventReporter.ReportingEvent.BuildEvent("Sign In","workspace|launch"),false);
            // Sign-in happens in the external browser, and its result comes back later through
            // CallbackReceived.
            BrowserLink.OpenUrl(SmbWebApiAuth.BuildAuthUrlFromCurrentEnvironment(Constants.CurrentSchema));
        }
        /// <summary>
        /// Entry point for the sign-in callback. The received URL is handed to LoginPage inside a
        /// WorkspaceSelectionPageParams object.
        /// </summary>
        public void CallbackReceived(string url)
        {
            _navigationService.Navigate<LoginPage>(new WorkspaceSelectionPageParams() { CallbackUrl = url });
        }
        
        private void OpenExitWindow()
        {
            OpenConfirmationWindow(ConfirmationDialogVm.ConfirmationDialogType.Exit, _skinManager.ExitWindowTitle,
                _skinManager.ExitWindowText);
        }
        private void Minimize()
        {
            _application.MainWindow.WindowState = WindowState.Minimized;
        }
        #endregion

        #region INPC implementation

        /// <summary>
        /// PropertyChanged handler
        /// </summary>
        [field: NonSerialized]
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Wraps the property name in event args. The setters above pass nameof values, so a
        /// renamed property keeps its notification name in step.
        /// </summary>
        protected void OnPropertyChanged(string propertyName)
        {
            OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }

        protected void OnPropertyChanged(System.ComponentModel.PropertyChangedEventArgs eventArgs)
        {
            PropertyChanged?.Invoke(this, eventArgs);
        }

        #endregion

    }
}
