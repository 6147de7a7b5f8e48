/*
 * Lets a XAML trigger run a bound ICommand and, when asked, keeps the attached element's IsEnabled
 * in step with the command's CanExecute. Every call to EnableDisableElement comes from one of
 * these: changes to Command, CommandParameter or MustToggleIsEnabled, the two code-set overrides,
 * attachment, and the command's CanExecuteChanged event. When the trigger fires, Invoke skips a
 * disabled element unless AlwaysInvokeCommand is true. It then picks the override or the bound
 * parameter, can fall back to the event args (optionally converted), and executes only if
 * CanExecute agrees.
 */
using System;
using System.Windows;
using System.Windows.Input;
using App.Conversion;
using Microsoft.Xaml.Behaviors;

namespace CommandBehaviors
{
    public class InvokeCommandBehavior : TriggerAction<DependencyObject>
    {
        /// <summary>
        /// A parameter change re-evaluates enablement, because CanExecute is called with the
        /// parameter.
        /// </summary>
        public static readonly DependencyProperty CommandParameterProperty = DependencyProperty.Register(
            "CommandParameter",
            typeof(object),
            typeof(InvokeCommandBehavior),
            new PropertyMetadata(null, OnCommandOrMustToggleIsEnabledChanged));

        /// <summary>
        /// This callback also moves the CanExecuteChanged subscription from the old command to the
        /// new one.
        /// </summary>
        public static readonly DependencyProperty CommandProperty = DependencyProperty.Register(
            "Command",
            typeof(ICommand),
            typeof(InvokeCommandBehavior), 
            new PropertyMetadata(null, OnCommandChanged));

        public static readonly DependencyProperty MustToggleIsEnabledProperty = DependencyProperty.Register(
            "MustToggleIsEnabled",
            typeof(bool),
            typeof(InvokeCommandBehavior),
            new PropertyMetadata(false, OnCommandOrMustToggleIsEnabledChanged));

        /// <summary>
        /// Set only from code; when non-null it takes precedence over the bound CommandParameter.
        /// </summary>
        private object commandParameterOverride;
        /// <summary>
        /// Null until SetIsEnabledOverride is called; after that it decides toggling instead of
        /// MustToggleIsEnabled.
        /// </summary>
        private bool? isEnabledOverride;
        /// <summary>
        /// When true and no parameter is available, Invoke passes the trigger's event args, run
        /// through eventArgsConverter if one is set.
        /// </summary>
        private bool convertEventArgs;
        private IPairConverter eventArgsConverter;

        public ICommand Command
        {
            get { return (ICommand) GetValue(CommandProperty); }
            set { SetValue(CommandProperty, value); }
        }

        public object CommandParameter
        {
            get { return GetValue(CommandParameterProperty); }
            set { SetValue(CommandParameterProperty, value); }
        }

        public object GetEffectiveParameter()
        {
            // Example: with no override and CommandParameter "x", this returns "x";
            // SetCommandParameterOverride(5) makes it return 5.
            return commandParameterOverride ?? CommandParameter;
        }

        public void SetCommandParameterOverride(object value)
        {
            commandParameterOverride = value;
            EnableDisableElement();
        }

        public bool MustToggleIsEnabled
        {
            get { return (bool) GetValue(MustToggleIsEnabledProperty); }
            set { SetValue(MustToggleIsEnabledProperty, value); }
        }

        /// <summary>
        /// Example: MustToggleIsEnabled false plus SetIsEnabledOverride(true) gives true, so the
        /// element's IsEnabled is still managed.
        /// </summary>
        public bool GetEffectiveIsEnabled()
        {
            if (isEnabledOverride.HasValue)
            {
                return isEnabledOverride.Value;
            }

            return MustToggleIsEnabled;
        }

        public void SetIsEnabledOverride(bool value)
        {
            isEnabledOverride = new bool?(value);
            EnableDisableElement();
        }

        protected override void OnAttached()
        {
            base.OnAttached();
            // Property callbacks fired before attachment return early, so enablement is synced
            // here once the element is known.
            EnableDisableElement();
        }

        private FrameworkElement GetAssociatedElement()
        {
            // Null when nothing is attached or the attached object is not a FrameworkElement;
            // callers treat null as nothing to toggle.
            return AssociatedObject as FrameworkElement;
        }

        private ICommand GetCommand()
        {
            return Command;
        }

        public bool GetConvertEventArgs()
        {
            return convertEventArgs;
        }

        public void SetConvertEventArgs(bool value)
        {
            convertEventArgs = value;
        }

        public IPairConverter GetEventArgsConverter()
        {
            return eventArgsConverter;
        }

        public void SetEventArgsConverter(IPairConverter value)
        {
            eventArgsConverter = value;
        }

        public object EventArgsConverterParameter
        {
            get { return GetValue(EventArgsConverterParameterProperty); }
            set { SetValue(EventArgsConverterParameterProperty, value); }
        }

        /// <summary>
        /// No change callback, because this value is read only when Invoke converts event args.
        /// </summary>
        public static readonly DependencyProperty EventArgsConverterParameterProperty = DependencyProperty.Register(
            "EventArgsConverterParameter",
            typeof(object),
            typeof(InvokeCommandBehavior),
            new PropertyMetadata(null, null));

        public bool AlwaysInvokeCommand
        {
            get { return (bool)GetValue(AlwaysInvokeCommandProperty); }
            set { SetValue(AlwaysInvokeCommandProperty, value); }
        }

        public static readonly DependencyProperty AlwaysInvokeCommandProperty = DependencyProperty.Register(
            "AlwaysInvokeCommand",
            typeof(bool),
            typeof(InvokeCommandBehavior),
            new PropertyMetadata(false));

        public void TriggerInvoke()
        {
            // Fires the command from code with no event args, so the event-args fallback works on
            // null.
            Invoke(null);
        }

        protected override void Invoke(object parameter)
        {
            // Skips the command when unattached or when the attached element is disabled, unless
            // AlwaysInvokeCommand forces it.
            if (IsAssociatedElementDisabled() && !AlwaysInvokeCommand)
            {
                return;
            }

            ICommand command = GetCommand();
            object commandParameter = GetEffectiveParameter();
            // The fallback also applies when CommandParameter is bound but currently evaluates to
            // null.
            if (commandParameter == null && GetConvertEventArgs())
            {
                // With no converter, the raw event args object is passed through unchanged.
                commandParameter = GetEventArgsConverter() == null ? parameter : GetEventArgsConverter().Convert(parameter, EventArgsConverterParameter);
            }

            // CanExecute is checked again because enablement toggling may be off or its result may
            // be stale.
            if (command != null && command.CanExecute(commandParameter))
            {
                command.Execute(commandParameter);
            }
        }

        private static void OnCommandOrMustToggleIsEnabledChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
        {
            InvokeCommandBehavior behavior = sender as InvokeCommandBehavior;
            if (behavior == null)
            {
                return;
            }

            // Before attachment there is no element to update; OnAttached performs the first sync.
            if (behavior.AssociatedObject == null)
            {
                return;
            }

            behavior.EnableDisableElement();
        }

        private static void OnCommandChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
        {
            UpdateCommandSubscription(sender as InvokeCommandBehavior, args);
        }

        private static void UpdateCommandSubscription(InvokeCommandBehavior behavior, DependencyPropertyChangedEventArgs args)
        {
            if (behavior == null)
            {
                return;
            }

            // Unsubscribing means a replaced command no longer drives this element or holds a
            // reference to this handler.
            if (args.OldValue != null)
            {
                ((ICommand)args.OldValue).CanExecuteChanged -= behavior.OnCommandCanExecuteChanged;
            }

            ICommand newCommand = (ICommand)args.NewValue;
            if (newCommand != null)
            {
                newCommand.CanExecuteChanged += behavior.OnCommandCanExecuteChanged;
            }

            behavior.EnableDisableElement();
        }

        private bool IsAssociatedElementDisabled()
        {
            FrameworkElement element = GetAssociatedElement();
            // && binds tighter than ||. The element counts as disabled when unattached, or when it
            // is a FrameworkElement with IsEnabled false. Other attached objects count as enabled.
            return AssociatedObject == null || element != null &&
                   !element.IsEnabled;
        }

        private void EnableDisableElement()
        {
            FrameworkElement element = GetAssociatedElement();
            if (element == null)
            {
                return;
            }

            ICommand command = GetCommand();
            // With toggling off, IsEnabled is left as it is and is not reset to true.
            if (GetEffectiveIsEnabled() && command != null)
            {
                // Enablement uses the effective parameter only, never event args, so it can differ
                // from the parameter Invoke finally passes.
                element.IsEnabled = command.CanExecute(GetEffectiveParameter());
            }
        }

        private void OnCommandCanExecuteChanged(object sender, EventArgs args)
        {
            EnableDisableElement();
        }
    }
}
