/*
 * Splits a display string into tokens so that a search term can be highlighted. Convert takes the
 * text and the term from a multi-binding and returns a fresh ObservableCollection of StrTokenVM,
 * each holding a piece of text and a flag that marks the matched piece. Only the first
 * case-insensitive match is split out.
 */
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows.Data;
using GalaSoft.MvvmLight;

namespace DorlaTor.Views.MainPageControls.TabNetworksScreen.Filtering
{
    public class StringFilterConverter : IMultiValueConverter
    {
        #region IMultiValueConverter Implementation

        /// <summary>
        /// values[0] is the text to show and values[1] the search term, in binding order; no state
        /// is kept between calls.
        /// </summary>
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            //object[0]: Current property
            //object[1]: Search term

            if (values.Length < 2) //Not enough values given, return an empty collection
            {
                // With fewer than two bound values nothing is rendered, and the code does not
                // index past the array.
                return new ObservableCollection<StrTokenVM>();
            }

            // A null term becomes an empty string, and an empty or whitespace-only term means no
            // filter, so the text is returned whole and unhighlighted.
            string search_term = (values[1] ?? "").ToString(); //Should be a string but we convert here
            if (string.IsNullOrWhiteSpace(search_term))
            {
                return new ObservableCollection<StrTokenVM>()
                {
                    new StrTokenVM()
                    {
                        Value = (values[0] ?? "").ToString(),
                        IsHighlight = false
                    }
                };
            }

            string original_text = (values[0] ?? "").ToString();
            if (string.IsNullOrWhiteSpace(original_text))
            {
                return new ObservableCollection<StrTokenVM>()
                {
                    new StrTokenVM()
                    {
                        Value = (values[0] ?? "").ToString(),
                        IsHighlight = false
                    }
                };
            }

            ObservableCollection<StrTokenVM> tokens = new ObservableCollection<StrTokenVM>();
            // Invariant-culture, case-insensitive search for the first match only. Example: text
            // "HomeWiFi" with the term "wifi" gives index 4.
            int index = original_text.IndexOf(search_term, StringComparison.InvariantCultureIgnoreCase);
            StrTokenVM token;

            if (index >= 0) //Found, split into tokens and highlight the matching part
            {
                string textBefore = original_text.Substring(0, index);
                // Pieces are cut from the original text, so the highlighted part keeps its own
                // casing: in the example, before is "Home", matched is "WiFi" and after is empty.
                string matchedText = original_text.Substring(index, search_term.Length);
                string textAfter = original_text.Substring(index + search_term.Length);

                if (!string.IsNullOrEmpty(textBefore))
                {
                    token = new StrTokenVM()
                    {
                        IsHighlight = false,
                        Value = textBefore
                    };
                    tokens.Add(token);
                }

                token = new StrTokenVM()
                {
                    IsHighlight = true,
                    Value = matchedText
                };
                tokens.Add(token);

                // Unlike the leading piece, the trailing token is added even when empty, so the
                // example yields two tokens plus an empty third one.
                token = new StrTokenVM()
                {
                    IsHighlight = false,
                    Value = textAfter
                };
                tokens.Add(token);
            }
            else //Not found, return the original text as a single token
            {
                token = new StrTokenVM()
                {
                    IsHighlight = false,
                    Value = original_text
                };
                tokens.Add(token);
            }

            return tokens;
        }


        // No need to implement converting back on a one-way binding 
        public object[] ConvertBack(object value, Type[] targetTypes, object parameter,CultureInfo culture)
        {
            // Only the conversion from values to tokens is supported; any attempt to write back
            // throws.
            throw new NotSupportedException();
        }
        #endregion
    }

    /// <summary>
    /// Represents one displayed piece of text, and raises PropertyChanged through ViewModelBase
    /// when either property changes.
    /// </summary>
    public class StrTokenVM : ViewModelBase
    {
        private string _Value;
        public string Value
		{
            get { return _Value; }
            set
            {
                // Ordinal comparison: a change in case alone still counts and raises the event,
                // while an equal value raises nothing.
                if (string.Equals(_Value, value, StringComparison.Ordinal)) return;
                _Value = value;
                RaisePropertyChanged("Value");
            }
		}

        private bool _IsHighlight = false;
        public bool IsHighlight
		{
            get { return _IsHighlight; }
            set
            {
                if (_IsHighlight == value) return;
                _IsHighlight = value;
                RaisePropertyChanged("IsHighlight");
            }
		}
	}
}
