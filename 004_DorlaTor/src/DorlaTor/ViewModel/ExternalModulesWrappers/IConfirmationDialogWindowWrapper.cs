using System.ComponentModel;
using System.Windows;

namespace DorlaTor.ViewModel.ExternalModulesWrappers
{
    /// <summary>
    /// Represents an <see cref="ConfirmationDialogViewModel"/> wrapper.
    /// </summary>
    public interface IConfirmationDialogWindowWrapper
    {
        #region Settable Properties

        /// <summary>
        /// The window's header text.
        /// </summary>
        string HeaderText { get; set; }

        /// <summary>
        /// The window's body text.
        /// </summary>
        string BodyText { get; set; }

        /// <summary>
        /// Indicates if this <see cref="ConfirmationDialogVm"/> can show code.
        /// </summary>
        bool ShowCode { get; set; }

        /// <summary>
        ///The dialogs type. Used to show proper button configuration.
        /// </summary>
        ConfirmationDialogVm.ConfirmationDialogType DialogType { get; set; }
        /// <summary>
        /// Represents the owner of this window.
        /// </summary>
        Window Owner { get; set; }

        /// <summary>
        /// Represents the window's startup location.
        /// </summary>
        WindowStartupLocation WindowStartupLocation { get; set; }

        /// <summary>
        /// Indiactes if this window should be topmost.
        /// </summary>
        bool Topmost { get; set; }
        #endregion
        /// <summary>
        /// Closing event handler.
        /// </summary>
        event CancelEventHandler Closing;

        /// <summary>
        /// A wrapper fro <see cref="Window.ShowDialog()"/> method.
        /// Opens <see cref="ConfirmationDialogWindow"/> modal and returns dialog result.
        /// </summary>
        /// <returns>Dialog result.</returns>
        bool? ShowDialog();
    }
}
