/*
 * Dialog that centers itself over the visible settings window on every render and closes with a
 * true DialogResult when Apply is clicked.
 */
using System.Linq;
using System.Windows;
using System.Windows.Markup;

namespace DorlaTor.Views {
    /// <summary>
    /// Interaction logic for WifiNetworksSelectionWindow.xaml
    /// </summary>
    public partial class WifiNetworksSelectionWindow : Window {
        public WifiNetworksSelectionWindow()
        {
            InitializeComponent();
        }
        protected override void OnRender(System.Windows.Media.DrawingContext drawingContext)
        {
            // Only the first visible SettingsWindow is used; with none, the window keeps its own
            // position.
            var settingsWnd = Application.Current.Windows.OfType<SettingsWindow>().FirstOrDefault(wnd => wnd.IsVisible);
            if (settingsWnd == null) { base.OnRender(drawingContext); return; }
            // Example: settings height 600 and dialog height 400 give diffH 100, so Top is 100
            // below the settings window's top.
            var diffH = (settingsWnd.ActualHeight - this.ActualHeight) / 2;
            this.Top = settingsWnd.Top + diffH;
            var diffW = (settingsWnd.ActualWidth - this.ActualWidth) / 2;
            this.Left = settingsWnd.Left + diffW;
            base.OnRender(drawingContext);
        }

        private void ButtonApply_OnClick(object sender, RoutedEventArgs e)
        {
            this.DialogResult = true;
            this.Close();
        }
    }
}
