using GalaSoft.MvvmLight.Messaging;

namespace DorlaTor.ViewModel
{
    /// <summary>
    /// The older settings window's (Views/SettingsWindow) model, which the window lets go of when it closes.
    /// </summary>
    public class SettingsViewModel
    {
        /// <summary>
        /// Stops the messages this model receives.
        /// </summary>
        public void Unsubscribe()
        {
            Messenger.Default.Unregister(this);
        }
    }
}
