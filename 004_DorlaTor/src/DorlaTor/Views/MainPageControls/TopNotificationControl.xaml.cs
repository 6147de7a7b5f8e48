/*
 * A user control that holds a TopNotification object and background and foreground brushes as
 * dependency properties for its XAML to bind to. Its code only loads the markup and stores these
 * values.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;

using DorlaTor.ViewModel;

namespace DorlaTor.Views.MainPageControls
{
    /// <summary>
    /// Interaction logic for TopNotificationControl.xaml
    /// </summary>
    public partial class TopNotificationControl : UserControl
    {
        public TopNotificationControl()
        {
            InitializeComponent();
        }
        #region Public Properties

        /// <summary>
        /// No change callbacks are registered, so replacing the notification or a brush runs no
        /// code here; any visual update depends on bindings to these properties.
        /// </summary>
        public TopNotification Notification
        {
            get { return (TopNotification)GetValue(NotificationProperty); }
            set { SetValue(NotificationProperty, value); }
        }

        public Brush BackgroundBrush
        {
            get { return (Brush)GetValue(BackgroundBrushProperty); }
            set { SetValue(BackgroundBrushProperty, value); }
        }

        public Brush ForegroundBrush
        {
            get { return (Brush)GetValue(ForegroundBrushProperty); }
            set { SetValue(ForegroundBrushProperty, value); }
        }

        #endregion

        #region Dependency PropertyRegistry

        /// <summary>
        /// Each default is set explicitly to null, so until a value is set or bound no brush is
        /// applied and no notification object is present.
        /// </summary>
        public static readonly DependencyProperty NotificationProperty =
            DependencyProperty.Register("Notification", typeof(TopNotification), typeof(TopNotificationControl), new PropertyMetadata(null));

        public static readonly DependencyProperty BackgroundBrushProperty =
            DependencyProperty.Register("BackgroundBrush", typeof(Brush), typeof(TopNotificationControl), new PropertyMetadata(null));

        public static readonly DependencyProperty ForegroundBrushProperty =
            DependencyProperty.Register("ForegroundBrush", typeof(Brush), typeof(TopNotificationControl), new PropertyMetadata(null));


        #endregion
    }
}
