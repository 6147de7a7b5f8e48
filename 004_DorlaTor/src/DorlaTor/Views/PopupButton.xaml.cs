/*
 * A button that toggles a Popup taken from its resources and places it below the button, extending
 * mostly to the button's left, through a custom placement callback. The popup is fetched and given
 * the callback on Loaded, and the callback is cleared on Unloaded. Each click toggles the popup
 * and starts a 10-second one-shot timer that then closes it.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;

namespace DorlaTor.Views
{
    /// <summary>
    /// Interaction logic for PopupButton.xaml
    /// </summary>
    public partial class PopupButton
    {
        /// <summary>
        /// Resource key of the Popup looked up on Loaded; the resource must be a Popup or the cast
        /// throws.
        /// </summary>
        public const string PopupResKey = "PopupResKey";        

        public static readonly DependencyProperty PopupTitleProperty =
            DependencyProperty.Register("PopupTitle", typeof(string), typeof(PopupButton), new PropertyMetadata(String.Empty));

        public static readonly DependencyProperty PopupTextProperty =
            DependencyProperty.Register("PopupText", typeof(string), typeof(PopupButton), new PropertyMetadata(String.Empty));

        public string PopupTitle
        {
            get { return (string)GetValue(PopupTitleProperty); }
            set { SetValue(PopupTitleProperty, value); }
        }

        public String PopupText
        {
            get { return (String)GetValue(PopupTextProperty); }
            set { SetValue(PopupTextProperty, value); }
        }

        private Popup popup;

        public PopupButton()
        {
            InitializeComponent();
            Loaded += PopupButton_Loaded;
            Unloaded += PopupButton_Unloaded;
        }

        private void PopupButton_Loaded(object sender, RoutedEventArgs e)
        {
            popup = (Popup) FindResource(PopupResKey);
            popup.CustomPopupPlacementCallback = CustomPopupPlacementCallback;
        }

        private void PopupButton_Unloaded(object sender, RoutedEventArgs e)
        {
            // Both handlers are removed, so if the control loads again the popup is not fetched
            // again.
            Loaded -= PopupButton_Loaded;
            Unloaded -= PopupButton_Unloaded;
            popup.CustomPopupPlacementCallback = null;
        }

        private CustomPopupPlacement[] CustomPopupPlacementCallback(Size popupsize, Size targetsize, Point offset)
        {
            // Example: button 40×20 and popup 200 wide gives Y = 30, which is 10 below the button,
            // and X = -180 + 20 = -160, so the popup spans -160 to 40 and its right edge lines up
            // with the button's right edge.
            offset.Y = targetsize.Height + 10;
            offset.X = -popupsize.Width*.9 + targetsize.Width / 2;

            CustomPopupPlacement[] ttplaces =
            {
                new CustomPopupPlacement(offset, PopupPrimaryAxis.Horizontal)
            };

            return ttplaces;
        }

        private void PopupButton_OnClick(object sender, RoutedEventArgs e)
        {
            var pd = sender as PopupButton;

            popup.PlacementTarget = pd;
            // The toggle also runs when this click closes the popup, and each click starts its own
            // timer.
            popup.IsOpen = !popup.IsOpen;

            var timer = new DispatcherTimer { Interval = new TimeSpan(0, 0, 10) };
            timer.Tick += Timer_Tick;
            timer.Start();

            e.Handled = true;
        }

        private void Timer_Tick(object sender, EventArgs e)
        {
            // The timer is stopped and unhooked on its first tick, so it fires only once.
            var timer = (DispatcherTimer)sender;
            timer.Stop();
            timer.Tick -= Timer_Tick;

            this.HidePopup(this.popup);
        }

        private void HidePopup(Popup pUp)
        {
            // Access is checked on the popup's dispatcher; otherwise the close runs synchronously
            // through the control's dispatcher.
            if (!this.@popup.Dispatcher.CheckAccess())
            {
                this.Dispatcher.Invoke(DispatcherPriority.Normal, new Action<Popup>(this.HidePopup), pUp);
                return;
            }
            
            pUp.IsOpen = false;
        }

        private void SpliTunPopup_Clicked(object sender, MouseButtonEventArgs e)
        {
            ((Popup)sender).IsOpen = false;
        }

    }
}
