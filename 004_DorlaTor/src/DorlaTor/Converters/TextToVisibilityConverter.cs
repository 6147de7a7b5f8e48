using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace DorlaTor.Converters
{
    /// <summary>
    /// Converter to convert text to Visibility.
    /// </summary>
    public class TextToVisibilityConverter : IValueConverter
    {
        /// <summary>
        /// Chains text-to-bool and the platform bool-to-Visibility converter. A null or empty value
        /// gives Collapsed, and non-empty text gives Visible. An inverting parameter flips this.
        /// </summary>
        private readonly TextToBoolConverter _textToBoolConverter;
        private readonly BooleanToVisibilityConverter _boolToVisibilityConverter;

        /// <summary>
        /// Instantiates a new instance of the <see cref="TextToVisibilityConverter"/> class.
        /// </summary>
        public TextToVisibilityConverter()
        {
            // Created once per converter instance and reused for every conversion.
            _textToBoolConverter = new TextToBoolConverter();
            _boolToVisibilityConverter = new BooleanToVisibilityConverter();
        }

        /// <inheritdoc />
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // first value will be bool object
            var visibilityBool = _textToBoolConverter.Convert(value, typeof(bool), parameter, culture);

            // sencond convert will get the actual target that is Visibility
            return _boolToVisibilityConverter.Convert(visibilityBool, targetType, parameter, culture);
        }

        /// <inheritdoc />
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
