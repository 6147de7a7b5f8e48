/*
 * Adds two WPF dependency properties to a Button: a bool IsChecked that defaults to false, and a
 * DrawingImage Image. Both are registered once, in the static constructor. The CLR properties only
 * forward to GetValue and SetValue, so bindings and styles see the same values.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Controls
{
  public class ImageToggleButton : Button
  {
    public static readonly DependencyProperty IsCheckedProperty;
    public static readonly DependencyProperty ImageProperty;

    public bool IsChecked
    {
      // The unboxing cast relies on the registered default of false, so an unset property reads
      // false rather than null.
      get => (bool) this.GetValue(ImageToggleButton.IsCheckedProperty);
      set => this.SetValue(ImageToggleButton.IsCheckedProperty, value);
    }

    public DrawingImage Image
    {
      get => (DrawingImage) this.GetValue(ImageToggleButton.ImageProperty);
      set => this.SetValue(ImageToggleButton.ImageProperty, value);
    }

    static ImageToggleButton()
    {
      ImageToggleButton.IsCheckedProperty = DependencyProperty.Register("IsChecked", typeof (bool), typeof (ImageToggleButton), new UIPropertyMetadata(false));
      // The metadata gives no default, so Image reads null until it is set.
      ImageToggleButton.ImageProperty = DependencyProperty.Register("Image", typeof (DrawingImage), typeof (ImageToggleButton), new UIPropertyMetadata());
    }
  }
}
