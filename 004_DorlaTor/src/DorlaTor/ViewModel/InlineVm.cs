/*
 * Base view model for one inline piece of text: it holds the text and a style key, and offers
 * RaisePropertyChanged so subclasses raise the one shared PropertyChanged event.
 */
using System;
using System.ComponentModel;

namespace DorlaTor.ViewModel
{
    public class InlineVm : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public string Text { get; set; }

        string _styleKey;
        public string StyleKey
        {
            get => _styleKey;
            set
            {
                // The comparison is ordinal, so keys that differ only in case count as a change.
                if (string.Equals(_styleKey, value, StringComparison.Ordinal))
                    return;

                _styleKey = value;
                RaisePropertyChanged(new PropertyChangedEventArgs(nameof(StyleKey)));
            }
        }

        protected void RaisePropertyChanged(PropertyChangedEventArgs eventArgs)
        {
            PropertyChanged?.Invoke(this, eventArgs);
        }
    }
}
