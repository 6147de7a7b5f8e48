/*
 * Code entry dialog whose ConfirmationDialogVm is handed ShowErrorCodeMsg as a callback, so the
 * view model can start a lockout after a wrong code. A lockout disables the action button and the
 * code box. A one-second timer then counts down on the UI thread and writes the remaining seconds
 * into the button. At zero it restores the label for the dialog type, re-enables input and clears
 * the typed code. The text, type and code properties forward to the view model.
 */
using System.Windows;
using NLog;
using System;
using System.Timers;
using Timer = System.Timers.Timer;
using Microsoft.Extensions.DependencyInjection;
using DorlaTor.ViewModel.DependenciesManagers;
using DorlaTor.ViewModel;
using WindowDiagnostics;

namespace DorlaTor.Views;

/// <summary>
///     Interaction logic for CodeConfirmationWindow.xaml
/// </summary>
public partial class CodeConfirmationWindow : Window
{
    private static readonly Logger _logger = LogManager.GetCurrentClassLogger();
    private readonly ConfirmationDialogVm _vm;
    private Timer _retryTimer;
    private int _retriesCounter;

    public int RetriesCounter
    {
        get => _retriesCounter;
        set
        {
            _retriesCounter = value;
            // Only positive values start a lockout; zero or a negative value is stored without
            // touching the UI.
            if (_retriesCounter > 0)
                ShowErrorCodeMsg(true, _retriesCounter);
        }
    }

    public string HeaderText
    {
        get => _vm.HeaderText;
        set => _vm.HeaderText = value;
    }

    public string BodyText
    {
        get => _vm.BodyText;
        set => _vm.BodyText = value;
    }

    public void ShowCode(bool show)
    {
        code.Height = show ? 25: 0;
        code.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
    }

    public void ShowErrorCodeMsg(bool err, int sec)
    {
        IncorrectCode.Visibility = err ? Visibility.Visible : Visibility.Collapsed;
        if (err)
        {
            BtQuitOrLogOut.IsEnabled = false;
            TbCodeInput.IsEnabled = false;
            // This writes the field, not the RetriesCounter property, because that setter calls
            // back into this method and would recurse. The button keeps its old label until the
            // first tick. Example: with sec = 3, the ticks show 2, then 1, and the third tick
            // unlocks.
            _retriesCounter = sec;
            _retryTimer.Start();
            return;
        }

        // This is the unlock path. Any dialog type other than ExitWithCode and Uninstall falls
        // back to the sign-out label.
        if(DialogType == ConfirmationDialogVm.ConfirmationDialogType.ExitWithCode)
            BtQuitOrLogOut.Content = Languages.Resources.Confirmation_Quit;
        else if(DialogType == ConfirmationDialogVm.ConfirmationDialogType.Uninstall)
            BtQuitOrLogOut.Content = Languages.Resources.Confirmation_Uninstall;
        else
            BtQuitOrLogOut.Content = Languages.Resources.Confirmation_SignOut;
        BtQuitOrLogOut.IsEnabled = true;
        TbCodeInput.IsEnabled = true;
        TbCodeInput.Text = string.Empty;
        _retryTimer.Stop();
    }

    /// <summary>
    /// Unlike ShowErrorCodeMsg, this only sets the message and its visibility and leaves the input,
    /// the button and the timer alone.
    /// </summary>
    public void SetErrorMsg(string msg, bool validErr)
    {
        IncorrectCode.Visibility = validErr ? Visibility.Visible : Visibility.Collapsed;
        IncorrectCode.Text = msg;
    }

    public ConfirmationDialogVm.ConfirmationDialogType DialogType
    {
        get => _vm.DialogType;
        set => _vm.DialogType = value;
    }

    public string OriginalCode
    {
        get => _vm.OriginalCode;
        set => _vm.OriginalCode = value;
    }

    public CodeConfirmationWindow()
    {
        InitializeComponent();
        IncorrectCode.Visibility = Visibility.Collapsed;
        // System.Timers.Timer raises Elapsed on a thread-pool thread, which is why the handler
        // goes through Dispatcher.Invoke.
        _retryTimer = new Timer(1000);
        _retryTimer.Elapsed += __retryTimer_Elapsed;
        _vm = new ConfirmationDialogVm(ShowErrorCodeMsg,
            WpfApplication.GetServiceProvider().GetRequiredService<ExternalDependenciesManager>(),
            WpfApplication.GetServiceProvider().GetRequiredService<StaticDependenciesManager>());
        DataContext = _vm;
        LogLifecycle();
    }

    /// <summary>
    /// Same setup as the parameterless constructor, but the managers are passed in instead of
    /// resolved from the service provider.
    /// </summary>
    public CodeConfirmationWindow(ExternalDependenciesManager edm, StaticDependenciesManager sdm)
    {
        InitializeComponent();
        IncorrectCode.Visibility = Visibility.Collapsed;
        _retryTimer = new Timer(1000);
        _retryTimer.Elapsed += __retryTimer_Elapsed;
        _vm = new ConfirmationDialogVm(ShowErrorCodeMsg, edm, sdm);
        DataContext = _vm;
        LogLifecycle();
    }

    private void LogLifecycle()
    {
        _logger.Info($"Code confirmation dialog created. {WindowStateReader.DescribeWindowState()}");
    }

    protected override void OnClosed(EventArgs e)
    {
        base.OnClosed(e);
        _logger.Info($"Code confirmation dialog closed. {WindowStateReader.DescribeWindowState()}");
    }

    private void __retryTimer_Elapsed(object sender, ElapsedEventArgs e)
    {
        Dispatcher.Invoke(() =>
        {
            _retriesCounter--;
            if (_retriesCounter == 0)
            {
                ShowErrorCodeMsg(false, 0);
                return;
            }

            BtQuitOrLogOut.Content = string.Format(Languages.Resources.Confirmation_WrongCodeRetry, _retriesCounter);
        });
    }
}
