/*
 * A user control that carries a text value plus locked and checked flags as dependency properties
 * for its XAML to bind to. The code-behind only loads the markup and stores these values.
 */
using System;
using System.Windows.Controls;
using System.Windows;

namespace DorlaTor.Views.MainPageControls.TabSettingsScreen.SettingsNetwork
{
    /// <summary>
    /// Interaction logic for CtCheckItemText.xaml
    /// </summary>
    public partial class CtCheckItemText : UserControl
    {
        public CtCheckItemText()
        {
            InitializeComponent();
        }
        #region Dependency PropertyRegistry

        /// <summary>
        /// Registered with empty metadata, so SubitemText starts as null and no callback reacts
        /// when it changes.
        /// </summary>
        public static readonly DependencyProperty SubitemTextProperty =
            DependencyProperty.Register("SubitemText", typeof(String), typeof(CtCheckItemText), new PropertyMetadata());

        /// <summary>
        /// Locked and Checked are plain bool properties that default to false. This class does not
        /// link them, and setting one leaves the other unchanged.
        /// </summary>
        public static readonly DependencyProperty LockedProperty =
            DependencyProperty.Register("Locked", typeof(Boolean), typeof(CtCheckItemText), new PropertyMetadata());

        #endregion
        #region Public Properties

        public string SubitemText
        {
            get { return (String)GetValue(SubitemTextProperty); }
            set { SetValue(SubitemTextProperty, value); }
        }
        public Boolean Locked
        {
            get { return (Boolean)GetValue(LockedProperty); }
            set { SetValue(LockedProperty, value); }
        }

        public static readonly DependencyProperty CheckedProperty =
           DependencyProperty.Register("Checked", typeof(bool), typeof(CtCheckItemText), new PropertyMetadata());

        public bool Checked
        {
            get { return (bool)GetValue(CheckedProperty); }
            set { SetValue(CheckedProperty, value); }
        }

        #endregion
    }
}
