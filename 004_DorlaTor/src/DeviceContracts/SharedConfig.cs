using App.Shell;
using DeviceContracts;

namespace DeviceContracts
{
    /// <summary>
    /// The process's one shared instance for the services' requests that need the user, set up at
    /// start (also as IDeviceInfoProvider.SharedInstance).
    /// </summary>
    public class SharedConfig
    {
        private static SharedConfig instance;

        public static void Initialize()
        {
            instance ??= new SharedConfig();
            IDeviceInfoProvider.SharedInstance = instance;
        }

        public static SharedConfig GetInstance() => instance;

        /// <summary>
        /// Automatic Wi-Fi security needs a signed-in user: the main window is brought up so that the
        /// user signs in.
        /// </summary>
        public void OnAutoWifiSecuritySignInRequired()
        {
            System.Windows.Application.Current?.Dispatcher.BeginInvoke(new System.Action(AppShell.ShowMainWindow));
        }
    }
}
