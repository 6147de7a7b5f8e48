using System.ComponentModel;
using System.Windows;

namespace DorlaTor.ViewModel.ExternalModulesWrappers
{
    /// <summary>
    /// Represents an <see cref="CodeConfirmationWindow"/> wrapper.
    /// </summary>
    public interface ICodeConfirmationWindowWrapper
    {
        /// <summary>
        /// Counts confirmation attempts. The caller reads and updates it.
        /// </summary>
        int RetriesCounter { get; set; }
        /// <summary>
        /// The window's header text.
        /// </summary>
        string HeaderText { get; set; }

        /// <summary>
        /// The window's body text.
        /// </summary>
        string BodyText { get; set; }

        /// <summary>
        /// The window's dialog type.
        /// </summary>
        ConfirmationDialogVm.ConfirmationDialogType DialogType { get; set; }

        /// <summary>
        /// Holds the code the user's entry is checked against.
        /// </summary>
        string OriginalCode { get; set; }

        /// <summary>
        /// Shows or hides the code in the window.
        /// </summary>
        void ShowCode(bool show);

        /// <summary>
        /// err switches the error message on or off. sec is a number of seconds passed along with
        /// the message.
        /// </summary>
        void ShowErrorCodeMsg(bool err, int sec);

        /// <summary>
        /// validErr is passed with the text and is not explained by this contract.
        /// </summary>
        void SetErrorMsg(string msg, bool validErr);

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

        /// <summary>
        /// Closing event handler.
        /// </summary>
        event CancelEventHandler Closing;

        /// <summary>
        /// A wrapper fro <see cref="Window.ShowDialog()"/> method.
        /// Opens <see cref="CodeConfirmationWindow"/> modal and returns dialog result.
        /// </summary>
        /// <returns>Dialog result.</returns>
        bool? ShowDialog();
    }
}
