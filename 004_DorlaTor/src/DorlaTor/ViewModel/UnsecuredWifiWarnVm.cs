/*
 * Holds the text, button caption and button command for a warning view, and raises change
 * notifications only when a value actually differs. Strings are compared ordinally.
 */
using System;
using System.Windows.Input;
using GalaSoft.MvvmLight;

namespace DorlaTor.ViewModel
{
    public class UnsecuredWifiWarnVm : ViewModelBase
    {
        string _buttonText;
        ICommand _buttonCommand;
        string _text;

        public string ButtonText
        {
            get { return _buttonText; }

            set
            {
                if (string.Equals(_buttonText, value, StringComparison.Ordinal)) return;
                _buttonText = value;
                RaisePropertyChanged(nameof(ButtonText));
            }
        }

        public ICommand ButtonCommand
        {
            get { return _buttonCommand; }

            set
            {
                if (Equals(_buttonCommand, value)) return;
                _buttonCommand = value;
                RaisePropertyChanged(nameof(ButtonCommand));
            }
        }

        public string Text
        {
            get { return _text; }

            set
            {
                if (string.Equals(_text, value, StringComparison.Ordinal)) return;
                _text = value;
                RaisePropertyChanged(nameof(Text));
            }
        }

        /// <summary>
        /// A plain auto-property with no change notification, so setting it after binding is not
        /// announced to the view.
        /// </summary>
        public object Tag { get; set; }
    }
}
