/*
 * Extends Button with five dependency properties (text, header, body, image and margin) that a
 * style or template can bind to. The class adds no behaviour beyond storing these values.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace DorlaTor.Views.MainPageControls
{
    /// <summary>
    /// Not partial and has no InitializeComponent, so all visuals come from whatever template is
    /// applied to the button.
    /// </summary>
    public class ProtocolsConnectButton : Button
    {
        public static readonly DependencyProperty TextProperty =
DependencyProperty.Register("Text", typeof(string), typeof(ProtocolsConnectButton),
    new PropertyMetadata());

        /// <summary>
        /// Registered as ImageSource, so SetValue accepts only ImageSource values or null, even
        /// though the ButtonImage wrapper below is typed as object.
        /// </summary>
        public static readonly DependencyProperty ButtonImageProperty =
DependencyProperty.Register("ButtonImage", typeof(ImageSource), typeof(ProtocolsConnectButton),
    new PropertyMetadata());

        public static readonly DependencyProperty HeaderProperty =
DependencyProperty.Register("Header", typeof(string), typeof(ProtocolsConnectButton),
    new PropertyMetadata());

        public static readonly DependencyProperty BodyProperty =
DependencyProperty.Register("Body", typeof(string), typeof(ProtocolsConnectButton),
    new PropertyMetadata());

        /// <summary>
        /// Empty metadata gives the value-type default, so the margin starts as a Thickness of zero
        /// on every side until it is set.
        /// </summary>
        public static readonly DependencyProperty ButtonMarginProperty =
DependencyProperty.Register("ButtonMargin", typeof(Thickness), typeof(ProtocolsConnectButton),
    new PropertyMetadata());

        public string Header
        {
            get { return (string)GetValue(HeaderProperty); }
            set { SetValue(HeaderProperty, value); }
        }

        public string Body
        {
            get { return (string)GetValue(BodyProperty); }
            set { SetValue(BodyProperty, value); }
        }

        /// <summary>
        /// Exposed as object but stored under an ImageSource property, so assigning any other type
        /// throws from SetValue.
        /// </summary>
        public object ButtonImage
        {
            get { return GetValue(ButtonImageProperty); }
            set { SetValue(ButtonImageProperty, value); }
        }

        public string Text
        {
            get { return (string)GetValue(TextProperty); }
            set { SetValue(TextProperty, value); }
        }

        public Thickness ButtonMargin
        {
            get { return (Thickness)GetValue(ButtonMarginProperty); }
            set { SetValue(ButtonMarginProperty, value); }
        }
    }
}
