/*
 * Holds one bindable Text string and raises a change notification only when a new value differs
 * from the old one by ordinal comparison.
 */
using System;
using GalaSoft.MvvmLight;

namespace DorlaTor.ViewModel
{
    public class SecuredWifiMsg : ViewModelBase
    {
        public SecuredWifiMsg()
        {
        }

        private string text;
        public string Text
        {
            get => text;
            set
            {
                if (string.Equals(text, value, StringComparison.Ordinal)) return;
                text = value;
                RaisePropertyChanged();
            }
        }
    }
}
