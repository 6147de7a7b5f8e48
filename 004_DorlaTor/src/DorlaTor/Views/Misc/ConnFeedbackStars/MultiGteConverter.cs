/*
 * A one-way multi-binding converter that returns true when the first bound value is greater than
 * or equal to the second.
 */
using System;
using System.Windows.Data;
using System.Globalization;

namespace DorlaTor.Views.Misc.ConnFeedbackStars
{
    public class MultiGteConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            // Any count other than two gives false, and a value that is not an int counts as 0.
            // For example, (3, 2) gives true and (2, 3) gives false.
            if (values.Length != 2)
            {
                return false;
            }
            var referenceValue = values[0] as int? ?? 0;
            var starValue = values[1] as int? ?? 0;

            return referenceValue >= starValue ? true : false;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
