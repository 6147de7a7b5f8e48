/*
 * Negates a bool binding value for one-way WPF bindings. The target property must be exactly bool,
 * and conversion back always throws.
 */
using System;
using System.Windows.Data;
using System.Globalization;
using System.Runtime.CompilerServices;

namespace BoolConverters
{
    [ValueConversion(typeof(bool), typeof(bool))]
    public class InverseBooleanConverter
    : IValueConverter
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (targetType != typeof(bool))
            {
                throw new InvalidOperationException("The target must be a boolean");
            }
            // The value must be a boxed bool, because null or another type makes this cast throw.
            // A bool? target already failed the check above.
            return !(bool)value;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
