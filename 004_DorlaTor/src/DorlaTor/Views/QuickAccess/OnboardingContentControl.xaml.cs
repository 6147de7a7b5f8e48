/*
 * Presentation control with three bindable dependency properties: Title, BodyText and Image. None
 * of them declares a change callback, and each defaults to null. Only InitializeComponent runs in
 * the constructor.
 */
using System.Windows;
using System.Windows.Controls;

namespace DorlaTor.Views.QuickAccess
{
    public partial class OnboardingContentControl : UserControl
    {
        public static readonly DependencyProperty TitleProperty =
            DependencyProperty.Register(nameof(Title), typeof(string), typeof(OnboardingContentControl), new UIPropertyMetadata());

        public static readonly DependencyProperty BodyTextProperty =
            DependencyProperty.Register(nameof(BodyText), typeof(string), typeof(OnboardingContentControl), new UIPropertyMetadata());

        /// <summary>
        /// Typed as object, so callers may pass any value; the control does no conversion or
        /// validation of it.
        /// </summary>
        public static readonly DependencyProperty ImageProperty =
            DependencyProperty.Register(nameof(Image), typeof(object), typeof(OnboardingContentControl), new UIPropertyMetadata());

        public OnboardingContentControl()
        {
            InitializeComponent();
        }

        public string Title
        {
            get => (string)GetValue(TitleProperty);
            set => SetValue(TitleProperty, value);
        }

        public object Image
        {
            get => GetValue(ImageProperty);
            set => SetValue(ImageProperty, value);
        }

        public string BodyText
        {
            get => (string)GetValue(BodyTextProperty);
            set => SetValue(BodyTextProperty, value);
        }
    }
}
