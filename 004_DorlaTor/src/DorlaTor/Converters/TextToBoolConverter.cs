/*
 * Converts a bound value to a bool that tells whether its text is non-empty, optionally inverted
 * by the parameter.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace DorlaTor.Converters
{
    /// <summary>
    /// Converter to convert a Text to bool.
    /// </summary>
    public class TextToBoolConverter : IValueConverter
    {
        /// <inheritdoc />
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Any target type other than bool gets Binding.DoNothing, which leaves the target
            // unchanged.
            if (targetType != typeof(bool))
            {
                return Binding.DoNothing;
            }

            // With parameter "True", "abc" gives false and "" gives true.
            var inverse = parameter != null && System.Convert.ToBoolean(parameter);

            if (value == null)
            {
                // Null counts as empty: it gives false, or true when inverted.
                return inverse;
            }

            return !string.IsNullOrEmpty(value.ToString()) ^ inverse;
        }

        /// <inheritdoc />
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
