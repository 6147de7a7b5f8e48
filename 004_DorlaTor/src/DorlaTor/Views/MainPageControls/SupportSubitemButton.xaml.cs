/*
 * A Button subclass that adds header text, body text and image dependency properties so that a
 * style or template can show them. It has no logic of its own, and its constructor does nothing.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace DorlaTor.Views.MainPageControls
{
    public class SupportSubitemButton: Button
    {
        public SupportSubitemButton()
        {

        }

        /// <summary>
        /// All three properties use empty metadata, so their defaults are null and no change
        /// callback runs; a new value takes effect only through whatever binds to it.
        /// </summary>
        public static readonly DependencyProperty HeaderTextProperty =
            DependencyProperty.Register("HeaderText", typeof(string), typeof(SupportSubitemButton), new PropertyMetadata());

        public static readonly DependencyProperty BodyTextProperty =
            DependencyProperty.Register("BodyText", typeof(string), typeof(SupportSubitemButton), new PropertyMetadata());

        public static readonly DependencyProperty ImageProperty =
            DependencyProperty.Register("Image", typeof(ImageSource), typeof(SupportSubitemButton), new PropertyMetadata());

        public object Image
        {
            get { return this.GetValue(ImageProperty); }
            set { this.SetValue(ImageProperty, value); }
        }

        public string HeaderText
        {
            get { return (string)GetValue(HeaderTextProperty); }
            set { SetValue(HeaderTextProperty, value); }
        }

        public string BodyText
        {
            get { return (string)GetValue(BodyTextProperty); }
            set { SetValue(BodyTextProperty, value); }
        }
    }
}
