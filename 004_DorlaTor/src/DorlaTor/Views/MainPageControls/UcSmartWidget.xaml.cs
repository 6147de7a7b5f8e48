/*
 * Runs btnCmd's command on a link click unless the click comes within three seconds of the
 * previous click.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace DorlaTor.Views.MainPageControls
{
    /// <summary>
    /// Interaction logic for UcSmartWidget.xaml
    /// </summary>
    public partial class UcSmartWidget : UserControl
    {
        public UcSmartWidget()
        {
            InitializeComponent();
        }

        private DateTime _lastClick = DateTime.MinValue;
        /// <summary>
        /// The timestamp is updated even for ignored clicks, so clicks at 0, 2 and 4 s run the
        /// command once; the MinValue start lets the first click through.
        /// </summary>
        private void btnLink_Click(object sender, RoutedEventArgs e)
        {

            var now = DateTime.Now;
            var diff = (now - _lastClick).TotalSeconds;
            _lastClick = now;
            if (diff > 3)
                btnCmd.Command?.Execute(btnCmd.CommandParameter);
        }
    }
}
