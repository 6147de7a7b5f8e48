/*
 * XAML converter that maps a bound value to the Then of the first SwitchCase whose When matches it
 * by text, ignoring case. When nothing matches, it returns the converter parameter.
 * ContentProperty lets the cases be written as child elements.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Markup;

namespace SwitchConverters
{
    [ContentProperty("Cases")]
    public class SwitchConverter : IValueConverter
    {
        private List<SwitchCases.SwitchCase> _cases;

        public List<SwitchCases.SwitchCase> Cases
        {
            get { return _cases; }
            set { _cases = value; }
        }


        public SwitchConverter()
        {
            _cases = new List<SwitchCases.SwitchCase>();
        }

        #region IValueConverter Members

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The parameter is the fallback when no case matches or when Cases is null or empty.
            object returnedValue = parameter;
            if (value == null)
            {
                // A null input throws, so the binding must always supply a value.
                throw new ArgumentNullException("value");
            }

            if (_cases != null && _cases.Count > 0)
            {
                for (int i = 0; i < _cases.Count; i++)
                {
                    SwitchCases.SwitchCase currentCase = _cases[i];
                    // Matches either by reference to the case itself or by upper-cased text under
                    // the current culture; for example, value "on" matches When "ON". A case with
                    // a null When throws here.
                    if (value == currentCase || value.ToString().ToUpper() == currentCase.GetWhen().ToString().ToUpper())
                    {
                        returnedValue = currentCase.GetThen();
                        // The first match wins, and later cases with the same When are never
                        // reached.
                        break;
                    }
                }
            }

            return returnedValue;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }

        #endregion
    }
}
