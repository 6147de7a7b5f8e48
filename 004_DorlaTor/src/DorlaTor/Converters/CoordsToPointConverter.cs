/*
 * Builds a WPF Point from the first two values of a multi-binding. Each value is converted to
 * double with the invariant culture and multiplied by an optional scale passed as the converter
 * parameter. Conversion back is not implemented.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Runtime.CompilerServices;

namespace DorlaTor.Converters
{
    public class CoordsToPointConverter
    : IMultiValueConverter
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            double x = 0.0;
            double y = 0.0;
            double scale = 1.0;
            // Only a boxed double counts as a scale. A string parameter, such as one written as
            // plain text in XAML, fails this check and leaves the scale at 1.
            if (parameter != null && parameter is double)
            {
                scale = (double)parameter;
            }
            if (values.Length != 0)
            {
                // Values that are not IConvertible, including null, become 0. For example, values
                // (3, "4") with parameter 2.0 give Point(6, 8).
                x = ((values[0] as IConvertible)?.ToDouble(CultureInfo.InvariantCulture) ?? 0.0);
            }
            if (values.Length > 1)
            {
                y = ((values[1] as IConvertible)?.ToDouble(CultureInfo.InvariantCulture) ?? 0.0);
            }
            return new Point(x * scale, y * scale);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
