// Stands in for Microsoft.Xaml.Behaviors.Core.ActionCommand (Microsoft.Xaml.Behaviors.Wpf) and the Blend SDK's
// Microsoft.Expression.Interactivity.Core.ActionCommand, neither served: a command that runs an action and can
// always execute.
using System;
using System.Windows.Input;

namespace Microsoft.Xaml.Behaviors.Core
{
    public sealed class ActionCommand : ICommand
    {
        private readonly Action<object> action;

        public ActionCommand(Action action)
        {
            this.action = _ => action();
        }

        public ActionCommand(Action<object> objectAction)
        {
            action = objectAction;
        }

        public event EventHandler CanExecuteChanged
        {
            add { }
            remove { }
        }

        public bool CanExecute(object parameter) => true;

        public void Execute(object parameter) => action?.Invoke(parameter);
    }
}

namespace Microsoft.Expression.Interactivity.Core
{
    public sealed class ActionCommand : ICommand
    {
        private readonly Microsoft.Xaml.Behaviors.Core.ActionCommand inner;

        public ActionCommand(Action action)
        {
            inner = new Microsoft.Xaml.Behaviors.Core.ActionCommand(action);
        }

        public event EventHandler CanExecuteChanged
        {
            add { }
            remove { }
        }

        public bool CanExecute(object parameter) => true;

        public void Execute(object parameter) => inner.Execute(parameter);
    }
}
