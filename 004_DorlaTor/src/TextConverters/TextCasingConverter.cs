/*
 * Changes the letter case of a bound value's text for display, using the casing set in the Case
 * property. Conversion back is not implemented.
 */
using System;
using System.Windows.Data;
using System.Windows.Controls;
using System.Globalization;
using System.Runtime.CompilerServices;

namespace TextConverters
{
    public class TextCasingConverter
    : IValueConverter
    {
        private CharacterCasing casing;

        public CharacterCasing Case
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get
        {
            return casing;
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        set
        {
            casing = value;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public TextCasingConverter()
    {
        // Upper is the default, so a converter declared without setting Case upper-cases its
        // input.
        Case = CharacterCasing.Upper;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value == null)
        {
            return Binding.DoNothing;
        }
        // Any non-null value is turned into text through ToString, so numbers and other objects
        // are cased too.
        string s = value.ToString();
        switch (Case)
        {
            case CharacterCasing.Lower:
                // ToLower and ToUpper without arguments follow the thread's current culture, not
                // the culture argument.
                return s.ToLower();
            case CharacterCasing.Normal:
                return s;
            case CharacterCasing.Upper:
                return s.ToUpper();
            default:
                return s;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotImplementedException();
    }
}
}
