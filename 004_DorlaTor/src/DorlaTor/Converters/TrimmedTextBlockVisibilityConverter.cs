/*
 * Returns Visible only when a bound element is narrower than the width its content asks for, which
 * means its text is trimmed.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace DorlaTor.Converters
{
    /// <summary>
    /// Converter to show the text block is trimmed or not.
    /// </summary>
    public class TrimmedTextBlockVisibilityConverter : IValueConverter
    {
        /// <inheritdoc />
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is null)
            {
                return Visibility.Hidden;
            }

            // Any non-null value must be a FrameworkElement; other types throw
            // InvalidCastException.
            var element = (FrameworkElement)value;

            // Measuring with unlimited space makes DesiredSize the full, untrimmed width; for
            // example, ActualWidth 120 against a desired 180 gives Visible.
            element.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));

            return element.ActualWidth < element.DesiredSize.Width ? Visibility.Visible : Visibility.Hidden;
        }

        /// <inheritdoc />
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
