/*
 * Button subclass that adds two dependency properties, IsChecked and Image, so styles and
 * templates can bind a toggle state and a drawing. Nothing in this class changes IsChecked on
 * click, so it must be set from outside.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace ImageToggleControls
{
    public class ImageToggleButton : Button
    {
        public static readonly DependencyProperty IsCheckedProperty;

        public bool IsChecked
        {
            get { return (bool)GetValue(IsCheckedProperty); }
            set { SetValue(IsCheckedProperty, value); }
        }

        public static readonly DependencyProperty ImageProperty;

        public DrawingImage Image
        {
            get { return (DrawingImage)GetValue(ImageProperty); }
            set { SetValue(ImageProperty, value); }
        }

        static ImageToggleButton()
        {
            // Registration runs in the static constructor, so both fields are set before any
            // instance reads them; IsChecked defaults to false and Image to null.
            IsCheckedProperty = DependencyProperty.Register("IsChecked", typeof(bool), typeof(ImageToggleButton),
                new UIPropertyMetadata(false));
            ImageProperty = DependencyProperty.Register("Image", typeof(DrawingImage),
                typeof(ImageToggleButton), new UIPropertyMetadata());
        }
    }
}
