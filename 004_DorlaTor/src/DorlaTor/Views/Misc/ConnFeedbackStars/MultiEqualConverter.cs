/*
 * Multi-binding converter that returns true when every bound value equals the first one.
 */
using System;
using System.Linq;
using System.Windows.Data;

namespace DorlaTor.Views.Misc.ConnFeedbackStars
{
    public class MultiEqualConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // An empty array or a single value counts as all equal.
            if (values.Length <= 1)
                return true;

            // Any null makes the result false, even when every value is null. This also lets the
            // loop below call Equals without a null check.
            if (values.Any(x => x == null))
                return false;

            var first = values[0];
            // Each value is compared with its own Equals, so a boxed int 1 and a boxed long 1
            // count as different.
            foreach (var value in values)
                if (!value.Equals(first))
                    return false;

            return true;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
