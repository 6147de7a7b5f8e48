/*
 * Maps a LocationGroupVm to its HeaderText for a binding. Any other value, null included, fails
 * the "as" cast and returns Binding.DoNothing, which leaves the target untouched. Converting back
 * always throws.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using DorlaTor.ViewModel;

namespace App.Locations
{
    class LocationHeaderConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            LocationGroupVm group = value as LocationGroupVm;

            if (group == null)
            {
                return System.Windows.Data.Binding.DoNothing;
            }

            return group.HeaderText;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
