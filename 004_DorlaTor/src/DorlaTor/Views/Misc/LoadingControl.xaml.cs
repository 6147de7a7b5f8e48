/*
 * A loading-indicator user control whose Text dependency property has no metadata default, so it
 * stays null until bound or set.
 */
using System.Windows;
using System.Windows.Controls;

namespace DorlaTor.Views.Misc
{
    public partial class LoadingControl : UserControl
    {
        public static readonly DependencyProperty TextProperty = DependencyProperty.Register("Text", typeof(string), typeof(LoadingControl), new PropertyMetadata());

        public string Text
        {
            get { return (string)GetValue(TextProperty); }
            set { SetValue(TextProperty, value); }
        }

        public LoadingControl()
        {
            InitializeComponent();
        }
    }
}
