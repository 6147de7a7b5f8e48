// Stands in for Microsoft.Xaml.Behaviors.TriggerAction<T> (Microsoft.Xaml.Behaviors.Wpf, not served):
// an action attached to an element that a trigger invokes. Nothing places such an action, so the
// stand-in holds only what the action's code overrides and reads: it attaches to nothing.
using System;
using System.Windows;

namespace Microsoft.Xaml.Behaviors
{
    public abstract class TriggerAction<T> : Freezable where T : DependencyObject
    {
        /// <summary>The element the action is attached to, or null while detached.</summary>
        protected T AssociatedObject { get; }

        protected virtual void OnAttached()
        {
        }

        protected abstract void Invoke(object parameter);

        protected override Freezable CreateInstanceCore()
        {
            return (Freezable)Activator.CreateInstance(GetType());
        }
    }
}
