/*
 * A star-rating user control that exposes the number of stars, a preview feedback value and a
 * caption as dependency properties for its XAML and callers to bind. Unlike the single star, it
 * sets no DataContext of its own, so it inherits one from its container.
 */
using System.Windows;
using System.Windows.Controls;

namespace DorlaTor.Views.Misc.ConnFeedbackStars
{
    /// <summary>
    /// Interaction logic for UcFeedbackStars.xaml
    /// </summary>
    public partial class UcFeedbackStars : UserControl
    {
        /// <summary>
        /// NumberOfStars defaults to 0, so no count is set until a binding or caller assigns one.
        /// </summary>
        public static readonly DependencyProperty NumberOfStarsProperty =
            DependencyProperty.Register("NumberOfStars", typeof(int), typeof(UcFeedbackStars), new PropertyMetadata(0));

        public static readonly DependencyProperty PreviewFeedbackValueProperty =
            DependencyProperty.Register("PreviewFeedbackValue", typeof(int), typeof(UcFeedbackStars), new PropertyMetadata(0));

        /// <summary>
        /// The localized caption is read once, when this static field is initialized, and that
        /// string becomes the default for every instance unless FeedbackStarsText is set.
        /// </summary>
        public static readonly DependencyProperty FeedbackStarsTextProperty =
            DependencyProperty.Register("FeedbackStarsText", typeof(string), typeof(UcFeedbackStars), new PropertyMetadata(global::DorlaTor.Languages.Resources.FeedbackStarsText));

        public int NumberOfStars
        {
            get { return (int)GetValue(NumberOfStarsProperty); }
            set { SetValue(NumberOfStarsProperty, value); }
        }

        public int PreviewFeedbackValue
        {
            get { return (int)GetValue(PreviewFeedbackValueProperty); }
            set { SetValue(PreviewFeedbackValueProperty, value); }
        }

        public string FeedbackStarsText
        {
            get { return (string)GetValue(FeedbackStarsTextProperty); }
            set { SetValue(FeedbackStarsTextProperty, value); }
        }

        public UcFeedbackStars()
        {
            InitializeComponent();
        }
    }
}
