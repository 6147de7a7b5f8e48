/*
 * Wraps one ConfirmationDialogWindow, created in the constructor, so callers can set its texts,
 * code visibility, dialog type and placement through an interface. Every property reads and writes
 * the window directly. ShowDialog displays it modally and returns its DialogResult. Because a
 * closed WPF window cannot be reopened, one wrapper serves a single prompt, and the owner and
 * startup location must be set before the call.
 */
using DorlaTor.Views;
using System.ComponentModel;
using System.Windows;

namespace DorlaTor.ViewModel.ExternalModulesWrappers;

public class ConfirmationDialogWindowWrapper : IConfirmationDialogWindowWrapper
{
    private ConfirmationDialogWindow _confirmationDialogWindow;

    public string HeaderText { get => _confirmationDialogWindow.HeaderText; set => _confirmationDialogWindow.HeaderText = value; }
    public string BodyText { get => _confirmationDialogWindow.BodyText; set => _confirmationDialogWindow.BodyText = value; }
    public bool ShowCode { get => _confirmationDialogWindow.ShowCode; set => _confirmationDialogWindow.ShowCode = value; }
    public ConfirmationDialogVm.ConfirmationDialogType DialogType { get => _confirmationDialogWindow.DialogType; set => _confirmationDialogWindow.DialogType = value; }
    public ConfirmationDialogWindowWrapper()
    {
        _confirmationDialogWindow = new ConfirmationDialogWindow();
    }

    public Window Owner
    {
        get => _confirmationDialogWindow.Owner;
        set => _confirmationDialogWindow.Owner = value;
    }

    public WindowStartupLocation WindowStartupLocation
    {
        get => _confirmationDialogWindow.WindowStartupLocation;
        set => _confirmationDialogWindow.WindowStartupLocation = value;
    }

    public bool Topmost
    {
        get => _confirmationDialogWindow.Topmost;
        set => _confirmationDialogWindow.Topmost = value;
    }

    /// <summary>
    /// Handlers go to the inner window, so one can set Cancel on the event args to stop the close.
    /// </summary>
    public event CancelEventHandler? Closing
    {
        add => _confirmationDialogWindow.Closing += value;
        remove => _confirmationDialogWindow.Closing -= value;
    }

    /// <summary>
    /// The field is set in the constructor, so the null-conditional operator does not skip the call
    /// here.
    /// </summary>
    public bool? ShowDialog() => _confirmationDialogWindow?.ShowDialog();
}
