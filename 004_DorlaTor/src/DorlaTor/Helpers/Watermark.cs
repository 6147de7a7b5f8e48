using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

namespace DorlaTor.Helpers {
    /// <summary>
    /// Helper class to provide watermarking
    /// functionality to a TextBox
    /// </summary>
    public class Watermark {
        public static readonly DependencyProperty TextProperty, VisibilityProperty, HorizontalAlignmentProperty,
            PaddingProperty, ForegroundProperty;

        /// <summary>
        /// A multi-binding converter that shows the hint only when none of its first three string
        /// inputs has text.
        /// </summary>
        public static readonly IMultiValueConverter VisibilityConverter;

        /// <summary>
        /// Helper for setting Padding property on a TextBox.
        /// </summary>
        /// <param name="obj">TextBox to set Padding on.</param>
        /// <param name="value">Padding value</param>
        public static Thickness GetPadding(DependencyObject obj) =>
            (Thickness)obj.GetValue(PaddingProperty);
        public static void SetPadding(DependencyObject obj, Thickness value) =>
            obj.SetValue(PaddingProperty, value);
        /// <summary>
        /// Helper for setting Text property on a TextBox.
        /// </summary>
        /// <param name="obj">TextBox to set Text on.</param>
        /// <param name="value">The text value.</param>
        public static string GetText(DependencyObject obj) =>
            (string)obj.GetValue(TextProperty);
        public static void SetText(DependencyObject obj, string value) =>
            obj.SetValue(TextProperty, value);

        /// <summary>
        /// Helper for setting Visibility property on a TextBox.
        /// </summary>
        /// <param name="obj">TextBox to set Visibility on.</param>
        /// <param name="value">Visibility value</param>
        public static Visibility GetVisibility(DependencyObject obj) =>
            (Visibility)obj.GetValue(VisibilityProperty);
        public static void SetVisibility(DependencyObject obj, Visibility value) =>
            obj.SetValue(VisibilityProperty, value);

        /// <summary>
        /// Helper for setting HorizontalAlignment property on a TextBox.
        /// </summary>
        /// <param name="obj">TextBox to set HorizontalAlignment on.</param>
        /// <param name="value">HorizontalAlignment value</param>
        public static HorizontalAlignment GetHorizontalAlignment(DependencyObject obj) =>
            (HorizontalAlignment)obj.GetValue(HorizontalAlignmentProperty);
        public static void SetHorizontalAlignment(DependencyObject obj, HorizontalAlignment value) =>
            obj.SetValue(HorizontalAlignmentProperty, value);

        /// <summary>
        /// Helper for setting Foreground property on a TextBox.
        /// </summary>
        /// <param name="obj">TextBox to set Foreground on.</param>
        /// <param name="value">Foreground value</param>
        public static Brush GetForeground(DependencyObject obj) =>
            (Brush)obj.GetValue(ForegroundProperty);
        public static void SetForeground(DependencyObject obj, Brush value) =>
            obj.SetValue(ForegroundProperty, value);
        class TextToVisibilityConverter : IMultiValueConverter {
            /// <summary>
            /// Exactly three values are expected; fewer throws IndexOutOfRangeException. The first
            /// non-empty string is kept, and values that are not strings are ignored.
            /// </summary>
            public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture) {
                string firstText = null;
                for (int i = 0; i <= 2; i++) {
                    if (values[i] is string && string.IsNullOrEmpty(firstText))
                        firstText = (string)values[i];
                }
                // Visible means the hint is shown, which happens only when every string input is
                // null or empty.
                return string.IsNullOrEmpty(firstText) ? Visibility.Visible : Visibility.Collapsed;
            }

            /// <summary>
            /// Only one-way bindings are supported.
            /// </summary>
            public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture) {
                throw new NotSupportedException();
            }
        }
        /// <summary>
        /// The converter is created before registration; the defaults are a null hint, Collapsed,
        /// Left, zero padding and a black foreground.
        /// </summary>
        static Watermark() {
            VisibilityConverter = new TextToVisibilityConverter();
            TextProperty = DependencyProperty.RegisterAttached("Text", typeof(string), typeof(Watermark), new UIPropertyMetadata(null));
            VisibilityProperty = DependencyProperty.RegisterAttached("Visibility", typeof(Visibility), typeof(Watermark), new UIPropertyMetadata(Visibility.Collapsed));
            HorizontalAlignmentProperty = DependencyProperty.RegisterAttached("HorizontalAlignment", typeof(HorizontalAlignment), typeof(Watermark), new UIPropertyMetadata(HorizontalAlignment.Left));
            PaddingProperty = DependencyProperty.RegisterAttached("Padding", typeof(Thickness), typeof(Watermark), new PropertyMetadata(new Thickness()));
            // This default brush instance is shared by every object that has no explicit value.
            ForegroundProperty = DependencyProperty.RegisterAttached("Foreground", typeof(Brush), typeof(Watermark), new PropertyMetadata(new SolidColorBrush(Colors.Black)));
        }
    }
}
