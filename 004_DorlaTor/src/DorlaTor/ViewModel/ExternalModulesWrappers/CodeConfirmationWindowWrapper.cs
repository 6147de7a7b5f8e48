/*
 * Wraps one CodeConfirmationWindow, created in the constructor, behind an interface. Its text,
 * dialog type, retry counter, original code and placement properties all read and write the window
 * directly. The usual order is: set Owner or Topmost and WindowStartupLocation, set the texts and
 * code, attach Closing if needed, then call ShowDialog. The constructor with dependency managers
 * passes them to the window, and the parameterless one builds the window without them.
 */
using DorlaTor.Views;
using System.ComponentModel;
using System.Windows;
using DorlaTor.ViewModel.DependenciesManagers;

namespace DorlaTor.ViewModel.ExternalModulesWrappers
{
    public class CodeConfirmationWindowWrapper : ICodeConfirmationWindowWrapper
    {
        private CodeConfirmationWindow _codeConfirmationWindow;

        public CodeConfirmationWindowWrapper()
        {
            _codeConfirmationWindow = new CodeConfirmationWindow();
        }

        public CodeConfirmationWindowWrapper(ExternalDependenciesManager externalDependenciesManager,
            StaticDependenciesManager staticDependenciesManager)
        {
            _codeConfirmationWindow = new CodeConfirmationWindow(externalDependenciesManager, staticDependenciesManager);
        }

        public int RetriesCounter { get => _codeConfirmationWindow.RetriesCounter; set => _codeConfirmationWindow.RetriesCounter = value; }
        public string HeaderText { get => _codeConfirmationWindow.HeaderText; set => _codeConfirmationWindow.HeaderText = value; }
        public string BodyText { get => _codeConfirmationWindow.BodyText; set => _codeConfirmationWindow.BodyText = value; }
        public ConfirmationDialogVm.ConfirmationDialogType DialogType { get => _codeConfirmationWindow.DialogType; set => _codeConfirmationWindow.DialogType = value; }
        public string OriginalCode { get => _codeConfirmationWindow.OriginalCode; set => _codeConfirmationWindow.OriginalCode = value; }
        /// <summary>
        /// Owner must be set before ShowDialog for CenterOwner placement to use it.
        /// </summary>
        public Window Owner { get => _codeConfirmationWindow.Owner; set => _codeConfirmationWindow.Owner = value; }
        public WindowStartupLocation WindowStartupLocation { get => _codeConfirmationWindow.WindowStartupLocation; set => _codeConfirmationWindow.WindowStartupLocation = value; }
        public bool Topmost { get => _codeConfirmationWindow.Topmost; set => _codeConfirmationWindow.Topmost = value; }

        /// <summary>
        /// Handlers attach to the inner window, so a handler can set Cancel to keep the dialog
        /// open.
        /// </summary>
        public event CancelEventHandler? Closing
        {
            add => _codeConfirmationWindow.Closing += value;
            remove => _codeConfirmationWindow.Closing -= value;
        }

        /// <summary>
        /// Both constructors assign the field, so the null-conditional operator never skips the
        /// call here.
        /// </summary>
        public void ShowCode(bool show) => _codeConfirmationWindow?.ShowCode(show);
        public void ShowErrorCodeMsg(bool err, int sec) => _codeConfirmationWindow?.ShowErrorCodeMsg(err, sec);
        public void SetErrorMsg(string msg, bool validErr) => _codeConfirmationWindow.SetErrorMsg(msg, validErr);
        /// <summary>
        /// Blocks until the window closes and returns its DialogResult. A closed WPF window cannot
        /// be shown again, so each prompt needs a new wrapper.
        /// </summary>
        public bool? ShowDialog() => _codeConfirmationWindow?.ShowDialog();
    }
}
