/*
 * A single rating-star control that carries its own value, a reference value and a preview value
 * as integer dependency properties. Turning IsPreviewCurrent on copies StarValue into
 * StarPreviewValue, and turning it off resets the preview to 0. The control makes itself its own
 * DataContext, so bindings in its XAML read these properties.
 */
using System.Windows;
using System.Windows.Controls;

using System.Windows.Controls.Primitives;

namespace DorlaTor.Views.Misc.ConnFeedbackStars
{
    /// <summary>
    /// Interaction logic for CtStarSingle.xaml
    /// </summary>
    public partial class CtStarSingle : UserControl
    {
        /// <summary>
        /// All three integer properties default to 0, so a star placed without bindings has value
        /// 0.
        /// </summary>
        public static readonly DependencyProperty StarValueProperty =
             DependencyProperty.Register("StarValue", typeof(int), typeof(CtStarSingle), new PropertyMetadata(0));

        public static readonly DependencyProperty StarReferenceValueProperty =
             DependencyProperty.Register("StarReferenceValue", typeof(int), typeof(CtStarSingle), new PropertyMetadata(0));

        public static readonly DependencyProperty StarPreviewValueProperty =
             DependencyProperty.Register("StarPreviewValue", typeof(int), typeof(CtStarSingle), new PropertyMetadata(0));

        /// <summary>
        /// The change callback is what keeps StarPreviewValue in step with this flag; without it,
        /// setting the flag would have no effect on the preview.
        /// </summary>
        public static readonly DependencyProperty IsPreviewCurrentProperty =
            DependencyProperty.Register("IsPreviewCurrent", typeof(bool), typeof(CtStarSingle), new PropertyMetadata(false, CB_IsPreviewCurrent));

        public int StarValue
        {
            get { return (int)GetValue(StarValueProperty); }
            set { SetValue(StarValueProperty, value); }
        }

        public int StarReferenceValue
        {
            get { return (int)GetValue(StarReferenceValueProperty); }
            set { SetValue(StarReferenceValueProperty, value); }
        }

        public int StarPreviewValue
        {
            get { return (int)GetValue(StarPreviewValueProperty); }
            set { SetValue(StarPreviewValueProperty, value); }
        }

        public bool IsPreviewCurrent
        {
            get { return (bool)GetValue(IsPreviewCurrentProperty); }
            set { SetValue(IsPreviewCurrentProperty, value); }
        }

        /// <summary>
        /// The static callback passes the change to the instance method; if the owner is not a
        /// CtStarSingle, the `as` yields null and the change is ignored.
        /// </summary>
        static void CB_IsPreviewCurrent(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            (d as CtStarSingle)?.Changed_IsPreviewSingle(e);
        }
        void Changed_IsPreviewSingle(DependencyPropertyChangedEventArgs e)
        {
            // A null or non-bool NewValue counts as false. For example, true with StarValue 3 sets
            // the preview to 3, and false sets it to 0.
            if ((e.NewValue as bool?) ?? false)
            {
                // The value is copied only when the flag changes, so a later change to StarValue
                // leaves the preview alone until the flag is toggled again.
                StarPreviewValue = StarValue;
            }
            else
            {
                StarPreviewValue = 0;
            }
        }

        public CtStarSingle()
        {
            InitializeComponent();

            // This replaces any inherited DataContext, so bindings without an explicit source
            // resolve against this control's own properties.
            DataContext = this;
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {

        }
    }
}
