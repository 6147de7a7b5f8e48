/*
 * Holds the title, text and priority of a tray balloon behind the ITrayBalloonSettings contract,
 * raising a change notification only when a value actually changes. Each setter returns early on
 * an equal value, so assigning the same data again sends nothing. Title and text compare
 * ordinally, so a change only in letter case still notifies. A new instance starts with null
 * strings and the default SessionMode value.
 */
using GalaSoft.MvvmLight;
using DorlaTor.Enums;
using TrayContracts;

namespace DorlaTor.ViewModel
{
    public class ConnectionDroppedWarnVm : ViewModelBase, ITrayBalloonSettings
    {
        private string _title;
        private string _text;
        private SessionMode _baloonPriority;

        public string Title
        {
            get
            {
                return _title;
            }

            set
            {
                if (string.Equals(_title, value, System.StringComparison.Ordinal))
                {
                    return;
                }

                _title = value;
                RaisePropertyChanged("Title");
            }
        }

        public string Text
        {
            get
            {
                return _text;
            }

            set
            {
                if (string.Equals(_text, value, System.StringComparison.Ordinal))
                {
                    return;
                }

                _text = value;
                RaisePropertyChanged("Text");
            }
        }

        public SessionMode BaloonPriority
        {
            get
            {
                return _baloonPriority;
            }

            set
            {
                if (_baloonPriority == value)
                {
                    return;
                }

                _baloonPriority = value;
                RaisePropertyChanged("BaloonPriority");
            }
        }

        public ConnectionDroppedWarnVm() : base()
        {
        }
    }
}
