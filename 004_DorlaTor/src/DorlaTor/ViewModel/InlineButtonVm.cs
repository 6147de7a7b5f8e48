/*
 * Extends the inline text view model with a bindable command and command parameter. Each setter
 * raises PropertyChanged through the base class only when the new value differs from the stored
 * one.
 */
using System.ComponentModel;
using System.Windows.Input;

namespace DorlaTor.ViewModel
{
    public class InlineButtonVm : InlineVm
    {
        ICommand _command;
        public ICommand Command
        {
            get => _command;
            set
            {
                // Object.Equals handles null on either side, so assigning null twice in a row
                // raises no second notification.
                if (Equals(_command, value))
                    return;

                _command = value;
                RaisePropertyChanged(new PropertyChangedEventArgs(nameof(Command)));
            }
        }

        object _commandParameter;
        public object CommandParameter
        {
            get => _commandParameter;
            set
            {
                if (Equals(_commandParameter, value))
                    return;

                _commandParameter = value;
                RaisePropertyChanged(new PropertyChangedEventArgs(nameof(CommandParameter)));
            }
        }
    }
}
