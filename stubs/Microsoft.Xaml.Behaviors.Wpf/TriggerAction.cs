// Stands in for Microsoft.Xaml.Behaviors.TriggerAction<T> (Microsoft.Xaml.Behaviors.Wpf, not served):
// an action attached to an element that a trigger invokes.
using System;
using System.Windows;

namespace Microsoft.Xaml.Behaviors
{
    public abstract class TriggerAction<T> : Freezable where T : DependencyObject
    {
        private T associatedObject;

        /// <summary>The element the action is attached to, or null while detached.</summary>
        protected T AssociatedObject => associatedObject;

        public void Attach(DependencyObject dependencyObject)
        {
            if (dependencyObject == associatedObject)
            {
                return;
            }
            if (associatedObject != null)
            {
                throw new InvalidOperationException("The action is already attached to another element.");
            }
            associatedObject = dependencyObject as T
                ?? throw new InvalidOperationException($"The action can only be attached to a {typeof(T).Name}.");
            OnAttached();
        }

        public void Detach()
        {
            OnDetaching();
            associatedObject = null;
        }

        /// <summary>Called by the trigger; runs the action while it is attached.</summary>
        public void CallInvoke(object parameter)
        {
            if (associatedObject != null)
            {
                Invoke(parameter);
            }
        }

        protected virtual void OnAttached()
        {
        }

        protected virtual void OnDetaching()
        {
        }

        protected abstract void Invoke(object parameter);

        protected override Freezable CreateInstanceCore()
        {
            return (Freezable)Activator.CreateInstance(GetType());
        }
    }
}
