using System.Runtime.CompilerServices;

namespace DorlaTor.ViewModel
{

    public class Ssid : System.ComponentModel.INotifyPropertyChanged
    {
        private string? _value;

        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

        // WHEN THIS VALUE CHANGES
        // WE NEED TO NOTIFY THE UI THAT
        // A CHANGES HAS HAPPEN IN THE
        // VALUE (THIS WILL LET THE UI REFRESH
        // THE Value BINDING)
        public string? Value
        {
            get
            {
                return _value ;
            }
            set
            {
                // Ordinal compare skips the notification when the text is unchanged, so bindings
                // do not refresh on identical assignments; null to null also counts as unchanged.
                if ( string.Equals(_value ,value,global::System.StringComparison.Ordinal))
                {
                    return;
                }

                _value = value ;
                OnPropertyChanged(nameof(Value));
            }
        }

        /// <summary>
        /// Lets a plain string be assigned where an Ssid is expected; the object initializer runs
        /// the setter, which raises PropertyChanged before anyone can have subscribed.
        /// </summary>
        public static implicit operator Ssid(string val)
        {
            return new Ssid { Value = val };
        }

        protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null) => PropertyChanged?.Invoke(this, new global::System.ComponentModel.PropertyChangedEventArgs(propertyName));
    }

    public class EditableSsid : Ssid
    {
    }

}
