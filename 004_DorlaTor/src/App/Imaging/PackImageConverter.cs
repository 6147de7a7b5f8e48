/*
 * Turns a bound value into a BitmapImage loaded from a WPF pack URI in the running executable's
 * assembly. Conversion only goes one way.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media.Imaging;
using DorlaTor.Core;

namespace App.Imaging
{
    public class PackImageConverter : IValueConverter
    {
        public static Uri BuildPackUri(string path)
        {
            return new Uri(string.Format("pack://application:,,,/{0};component{1}", DorlaTorProcess.ExeName, path));           
        }
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value == null)
            {
                // A null value leaves the binding target unchanged instead of building an empty
                // image.
                return System.Windows.Data.Binding.DoNothing; 
            }

            BitmapImage image = new BitmapImage();

            // UriSource is set between BeginInit and EndInit, so the image loads once with the
            // finished URI.
            image.BeginInit();                                            
            image.UriSource = BuildPackUri(value.ToString());
            image.EndInit();

            return image;
        }
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {            
            throw new NotSupportedException();
        }
    }
}
