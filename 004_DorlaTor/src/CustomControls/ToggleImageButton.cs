/*
 * A Button with two extra dependency properties: IsChecked, defaulting to false, and a
 * DrawingImage Image, defaulting to null. They only hold state; this class has no behaviour that
 * reacts to them, so styles or templates must read them.
 */
using System.Windows;


namespace CustomControls
{
    public class ToggleImageButton : System.Windows.Controls.Button
    {
        public static readonly DependencyProperty IsCheckedProperty = DependencyProperty.Register(nameof(IsChecked),
            typeof(bool),
            typeof(ToggleImageButton),
            new UIPropertyMetadata(false));

        public bool IsChecked
        {
            get { return (bool)GetValue(IsCheckedProperty); }
            set { SetValue(IsCheckedProperty, value); }
        }

        public static readonly DependencyProperty ImageProperty = DependencyProperty.Register(nameof(Image),
            typeof(System.Windows.Media.DrawingImage),
            typeof(ToggleImageButton), new UIPropertyMetadata());

        public System.Windows.Media.DrawingImage Image
        {
            get { return (System.Windows.Media.DrawingImage)GetValue(ImageProperty); }
            set { SetValue(ImageProperty, value); }
        }
    }
}
