/*
 * MvvmLight view model holding a name, a filter string and a collection of StrTokenVM items. Each
 * setter raises PropertyChanged only on a real change. The constructor writes the starting name
 * and filter straight into the fields, so no notification fires for them. Tokens starts as null.
 */
using System.Collections.ObjectModel;
using GalaSoft.MvvmLight;

namespace DorlaTor.Views.MainPageControls.TabNetworksScreen.Filtering
{
    public class TestStrFilterVM2 : ViewModelBase
    {
        string _name;
        public string Name { 
            get => _name;
            set
            {
                if (string.Equals(_name, value))
                    return;

                _name = value;
                RaisePropertyChanged(nameof(Name));
            }
        }

        string _filter;
        public string Filter
        {
            get => _filter;
            set
            {
                if (string.Equals(_filter, value))
                    return;

                _filter = value;
                RaisePropertyChanged(nameof(Filter));
            }
        }

        ObservableCollection<StrTokenVM> _tokens;
        public ObservableCollection<StrTokenVM> Tokens 
        { 
            get => _tokens;
            set
            {
                // This compares references, so only a different collection instance raises a
                // notification.
                if (Tokens == value)
                    return;

                _tokens = value;
                RaisePropertyChanged(nameof(Tokens));
            }
        }

        public TestStrFilterVM2()
        {
            _name = "Network name Production";
            _filter = "name Pro";
        }
    }
}
