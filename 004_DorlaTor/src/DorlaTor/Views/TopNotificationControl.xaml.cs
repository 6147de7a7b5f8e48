/*
 * Declares the bindable surface of a notification banner control: a title, a two-part message, two
 * links with commands and string parameters, text between the links, an icon, a close icon, and a
 * Mode. Each value lives in a dependency property registered on this type, so XAML can bind or
 * style it, and the CLR properties only wrap GetValue and SetValue. All defaults are null except
 * Mode, which starts as Alert.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace DorlaTor.Views
{
    /// <summary>
    /// Interaction logic for TopNotificationControl.xaml
    /// </summary>
    public partial class TopNotificationControl : UserControl
    {
        /// <summary>
        /// XAML bindings and styles set dependency properties directly, bypassing these wrappers,
        /// so logic added to a setter would not run for them; a property-changed callback in the
        /// registration would.
        /// </summary>
        public string Title
        {
            get { return (string)GetValue(TitleProperty); }
            set { SetValue(TitleProperty, value); }
        }
        /// <summary>
        /// Default null, like every string property here; SetValue with a value that is not a
        /// string or null throws, since the property is registered with type string.
        /// </summary>
        public string MessagePt1
        {
            get { return (string)GetValue(MessagePt1Property); }
            set { SetValue(MessagePt1Property, value); }
        }
        public string MessagePt2
        {
            get { return (string)GetValue(MessagePt2Property); }
            set { SetValue(MessagePt2Property, value); }
        }
        public string Link1Text
        {
            get { return (string)GetValue(Link1TextProperty); }
            set { SetValue(Link1TextProperty, value); }
        }
        public string Link2Text
        {
            get { return (string)GetValue(Link2TextProperty); }
            set { SetValue(Link2TextProperty, value); }
        }
        /// <summary>
        /// Commands are stored and returned as given; nothing in this class invokes them or checks
        /// CanExecute.
        /// </summary>
        public ICommand LinkCommand
        {
            get { return (ICommand)GetValue(LinkCommandProperty); }
            set { SetValue(LinkCommandProperty, value); }
        }
        public ICommand Link2Command
        {
            get { return (ICommand)GetValue(Link2CommandProperty); }
            set { SetValue(Link2CommandProperty, value); }
        }
        public string InBetweenLinksText
        {
            get { return (string)GetValue(InBetweenLinksTextProperty); }
            set { SetValue(InBetweenLinksTextProperty, value); }
        }
        /// <summary>
        /// Registered as string, so a parameter passed through this property is always a string or
        /// null.
        /// </summary>
        public string LinkCommandParameter
        {
            get { return (string)GetValue(LinkCommandParameterProperty); }
            set { SetValue(LinkCommandParameterProperty, value); }
        }
        private static object CoerceLink2CommandParameterCallback(DependencyObject dependencyObject, object baseValue)
        {
            return baseValue ?? dependencyObject.GetValue(LinkCommandParameterProperty);
        }
        public string Link2CommandParameter
        {
            get { return (string)GetValue(Link2CommandParameterProperty); }
            set { SetValue(Link2CommandParameterProperty, value); }
        }
        /// <summary>
        /// ImageSource values; null by default, so no image is supplied until a caller or a style
        /// sets one.
        /// </summary>
        public ImageSource Icon
        {
            get { return (ImageSource)GetValue(IconProperty); }
            set { SetValue(IconProperty, value); }
        }
        public ImageSource IconClose
        {
            get { return (ImageSource)GetValue(IconCloseProperty); }
            set { SetValue(IconCloseProperty, value); }
        }
        /// <summary>
        /// Uses the Modes enum nested in this class, so outside code refers to it as
        /// TopNotificationControl.Modes.
        /// </summary>
        public Modes Mode
        {
            get { return (Modes)GetValue(ModeProperty); }
            set { SetValue(ModeProperty, value); }
        }
        /// <summary>
        /// Only loads the XAML; the dependency properties are registered in static fields and need
        /// no per-instance setup.
        /// </summary>
        public TopNotificationControl()
        {
            InitializeComponent();
        }
        
        #region Property Dependencies
        /// <summary>
        /// Registered names match the wrapper names, and each field is that name plus Property, the
        /// convention WPF's XAML processing relies on to find each property.
        /// </summary>
        public static readonly DependencyProperty TitleProperty =
            DependencyProperty.Register("Title", typeof(string), typeof(TopNotificationControl), new PropertyMetadata(null));
        public static readonly DependencyProperty MessagePt1Property =
            DependencyProperty.Register("MessagePt1", typeof(string), typeof(TopNotificationControl), new PropertyMetadata(null));
        public static readonly DependencyProperty MessagePt2Property =
            DependencyProperty.Register("MessagePt2", typeof(string), typeof(TopNotificationControl), new PropertyMetadata(null));
        public static readonly DependencyProperty Link1TextProperty =
           DependencyProperty.Register("Link1Text", typeof(string), typeof(TopNotificationControl), new PropertyMetadata(null));
        public static readonly DependencyProperty Link2TextProperty =
            DependencyProperty.Register("Link2Text", typeof(string), typeof(TopNotificationControl), new PropertyMetadata(null));
        public static readonly DependencyProperty LinkCommandProperty =
            DependencyProperty.Register("LinkCommand", typeof(ICommand), typeof(TopNotificationControl), new PropertyMetadata(null));
        public static readonly DependencyProperty Link2CommandProperty =
            DependencyProperty.Register("Link2Command", typeof(ICommand), typeof(TopNotificationControl), new PropertyMetadata(null));
        public static readonly DependencyProperty InBetweenLinksTextProperty =
            DependencyProperty.Register("InBetweenLinksText", typeof(string), typeof(TopNotificationControl), new PropertyMetadata(null));
        public static readonly DependencyProperty LinkCommandParameterProperty =
            DependencyProperty.Register("LinkCommandParameter", typeof(string), typeof(TopNotificationControl), new PropertyMetadata(null));
        public static readonly DependencyProperty Link2CommandParameterProperty =
            DependencyProperty.Register("Link2CommandParameter", typeof(string), typeof(TopNotificationControl), new PropertyMetadata(null));
        public static readonly DependencyProperty IconProperty =
            DependencyProperty.Register("Icon", typeof(ImageSource), typeof(TopNotificationControl), new PropertyMetadata(null));
        public static readonly DependencyProperty IconCloseProperty =
            DependencyProperty.Register("IconClose", typeof(ImageSource), typeof(TopNotificationControl), new PropertyMetadata(null));
        /// <summary>
        /// The default must be a Modes value, not a plain integer, because WPF rejects a default
        /// whose type does not match the registered property type.
        /// </summary>
        public static readonly DependencyProperty ModeProperty =
           DependencyProperty.Register(
               "Mode",
               typeof(Modes),
               typeof(TopNotificationControl),
               new PropertyMetadata(Modes.Alert));
        #endregion

        #region Enums
        /// <summary>
        /// Alert is the first member, with value 0, and is also the registered default for Mode.
        /// </summary>
        public enum Modes
        {
            Alert,
            Expired,
            Positive
        }
        #endregion

    }
}
