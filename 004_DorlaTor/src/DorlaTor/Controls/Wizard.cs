using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;

namespace DorlaTor.Controls
{
    /// <summary>
    /// The side the welcome wizard's next slide comes in from.
    /// </summary>
    public enum SlideDirection
    {
        LeftToRight,
        RightToLeft
    }

    /// <summary>
    /// How the wizard moves to another slide; the welcome page sets the direction before it changes the
    /// selected slide.
    /// </summary>
    public class WizardTransitionSelector
    {
        public SlideDirection Direction { get; set; }
    }

    /// <summary>
    /// The welcome page's slide show: its items are the slides, SelectedIndex is the one shown. A slide's
    /// buttons run the Finish or Cancel command, which raise FinishClick or CancelClick.
    /// </summary>
    public class Wizard : Selector
    {
        public static readonly RoutedEvent FinishClickEvent =
            EventManager.RegisterRoutedEvent(nameof(FinishClick), RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(Wizard));

        public static readonly RoutedEvent CancelClickEvent =
            EventManager.RegisterRoutedEvent(nameof(CancelClick), RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(Wizard));

        public static readonly RoutedCommand Finish = new RoutedCommand(nameof(Finish), typeof(Wizard));

        public static readonly RoutedCommand Cancel = new RoutedCommand(nameof(Cancel), typeof(Wizard));

        static Wizard()
        {
            // Only the selected slide is shown.
            var slide = new FrameworkElementFactory(typeof(ContentPresenter));
            slide.SetBinding(ContentPresenter.ContentProperty,
                new Binding(nameof(SelectedItem)) { RelativeSource = RelativeSource.TemplatedParent });
            TemplateProperty.OverrideMetadata(typeof(Wizard),
                new FrameworkPropertyMetadata(new ControlTemplate(typeof(Wizard)) { VisualTree = slide }));
        }

        public Wizard()
        {
            CommandBindings.Add(new CommandBinding(Finish, (sender, e) => RaiseEvent(new RoutedEventArgs(FinishClickEvent, this))));
            CommandBindings.Add(new CommandBinding(Cancel, (sender, e) => RaiseEvent(new RoutedEventArgs(CancelClickEvent, this))));
        }

        public event RoutedEventHandler FinishClick
        {
            add => AddHandler(FinishClickEvent, value);
            remove => RemoveHandler(FinishClickEvent, value);
        }

        public event RoutedEventHandler CancelClick
        {
            add => AddHandler(CancelClickEvent, value);
            remove => RemoveHandler(CancelClickEvent, value);
        }

        public WizardTransitionSelector ContentTransitionSelector { get; set; } = new WizardTransitionSelector();
    }
}
