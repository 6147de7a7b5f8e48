/*
 * An onboarding page control with Title, BodyText and Image dependency properties that each usage
 * sets. Button captions come straight from the localized resources. Image is typed as object, so
 * it accepts any content.
 */
using System.Windows;
using System.Windows.Controls;
using DorlaTor.Languages;

namespace DorlaTor.Views.OnboardingPageControls
{
    public partial class OnboardingControl : UserControl
    {
        public static readonly DependencyProperty TitleProperty = DependencyProperty.Register("Title", typeof(string), typeof(OnboardingControl), new UIPropertyMetadata());
        public static readonly DependencyProperty BodyTextProperty = DependencyProperty.Register("BodyText", typeof(string), typeof(OnboardingControl), new UIPropertyMetadata());
        public static readonly DependencyProperty ImageProperty = DependencyProperty.Register("Image", typeof(object), typeof(OnboardingControl), new UIPropertyMetadata());

        public OnboardingControl()
        {
            InitializeComponent();
        }

        public string Title
        {
            get { return (string)GetValue(TitleProperty); }
            set { SetValue(TitleProperty, value); }
        }

        public object Image
        {
            get { return GetValue(ImageProperty); }
            set { SetValue(ImageProperty, value); }
        }

        public string BodyText
        {
            get { return (string)GetValue(BodyTextProperty); }
            set { SetValue(BodyTextProperty, value); }
        }

        /// <summary>
        /// The button captions are plain read-only properties, not dependency properties, and raise
        /// no change notification; each get reads the current resource string.
        /// </summary>
        public string FinishButton
        {
            get { return DorlaTor.Languages.Resources.OnBoarding_FinishButton; }
        }

        public string NextButton
        {
            get { return DorlaTor.Languages.Resources.OnBoarding_NextButton; }
        }
    }
}
