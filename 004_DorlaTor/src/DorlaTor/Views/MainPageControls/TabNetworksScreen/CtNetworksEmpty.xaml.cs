/*
 * Control whose Title, Header and Details1 are string dependency properties, so each can be set or
 * bound from XAML. When a property is not set, it falls back to a default text read from the
 * Languages resources, with Details1 filled in with the skin's short display name.
 */
using System.Windows;
using System.Windows.Controls;
using DorlaTor.Languages;
using DorlaTor.SkinManagement;

namespace DorlaTor.Views.MainPageControls.TabNetworksScreen
{
    /// <summary>
    /// Interaction logic for CtNetworksEmpty.xaml
    /// </summary>
    public partial class CtNetworksEmpty : UserControl
    {
        /// <summary>
        /// These static fields must stay above the DependencyProperty registrations: static
        /// initializers run in textual order, and if moved below they would still be null when
        /// passed as defaults.
        /// </summary>
        private static readonly string _TitleDefault  = DorlaTor.Languages.Resources.CtNetworksEmpty_Title;
        private static readonly string _HeaderDefault = DorlaTor.Languages.Resources.CtNetworksEmpty_Header;
        /// <summary>
        /// Computed once, on the type's first use, so a later change to the short name does not
        /// reach this default.
        /// </summary>
        private static readonly string _DetailsDefault1 = string.Format(DorlaTor.Languages.Resources.CtNetworksEmpty_Details1, 
            SkinManager.Default.AppDispNameShort);

        public static readonly DependencyProperty TitleProperty = DependencyProperty.Register(
            "Title", typeof (string), typeof (CtNetworksEmpty), new PropertyMetadata(_TitleDefault));
        public static readonly DependencyProperty HeaderProperty = DependencyProperty.Register(
            "Header", typeof (string), typeof (CtNetworksEmpty), new PropertyMetadata(_HeaderDefault));
        public static readonly DependencyProperty Details1Property = DependencyProperty.Register(
            "Details1", typeof (string), typeof (CtNetworksEmpty), new PropertyMetadata(_DetailsDefault1));

        public string Title
        {
            get { return (string) GetValue(TitleProperty); }
            set { SetValue(TitleProperty, value); }
        }

        public string Header
        {
            get { return (string) GetValue(HeaderProperty); }
            set { SetValue(HeaderProperty, value); }
        }

        public string Details1
        {
            get { return (string) GetValue(Details1Property); }
            set { SetValue(Details1Property, value); }
        }

        public CtNetworksEmpty()
        {
            InitializeComponent();
        }
    }
}
