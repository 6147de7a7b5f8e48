/*
 * Reports whether a bound value's runtime type is exactly the Type given as the converter
 * parameter, for one-way bindings.
 */
using System;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Windows.Data;

namespace DorlaTor.Converters
{
    public class IsOfTypeConverter
    : IValueConverter
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value == null)
            {
                // DoNothing leaves the target property unchanged. The same happens when the
                // parameter is not a Type.
                return Binding.DoNothing;
            }
            Type type = parameter as Type;
            if (type == null)
            {
                return Binding.DoNothing;
            }
            // This is an exact comparison, so an instance of a subclass of the parameter type
            // yields false.
            return value.GetType() == type;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
