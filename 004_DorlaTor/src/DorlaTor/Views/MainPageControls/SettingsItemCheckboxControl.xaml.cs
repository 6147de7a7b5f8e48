/*
 * Backs a settings row with a toggle, and derives the row's display state from three lock flags
 * and ShowValueWhenLocked. Any change to one of those four properties runs LockedChanged. That
 * callback recomputes Locked, ToggleEnabled, ShowAdminText, ShowToggle and ShowLockIcon so the
 * XAML can bind to them directly. The derived properties are publicly writable, but the next lock
 * change overwrites them. Until a lock-related property first changes, they keep their registered
 * defaults: toggle shown and enabled, no admin text and no lock icon, which matches the unlocked
 * state.
 */
using System.Windows;
using System.Windows.Controls;

namespace DorlaTor.Views.MainPageControls
{
    /// <summary>
    /// Interaction logic for SettingsItemCheckboxControl.xaml
    /// </summary>
    public partial class SettingsItemCheckboxControl : UserControl
    {
        public SettingsItemCheckboxControl()
        {
            InitializeComponent();
        }

        public static readonly DependencyProperty SubitemTextProperty =
            DependencyProperty.Register("SubitemText", typeof(string), typeof(SettingsItemCheckboxControl),
                new PropertyMetadata());

        public static readonly DependencyProperty TooltipTextProperty =
            DependencyProperty.Register("TooltipText", typeof(string), typeof(SettingsItemCheckboxControl),
                new PropertyMetadata());

        /// <summary>
        /// Each of the three lock sources and ShowValueWhenLocked share LockedChanged, so the
        /// derived state depends only on their combination, not on which of them changed last.
        /// </summary>
        public static readonly DependencyProperty LockedByAdminProperty =
            DependencyProperty.Register("LockedByAdmin", typeof(bool), typeof(SettingsItemCheckboxControl),
                new PropertyMetadata(false, LockedChanged));

        public static readonly DependencyProperty LockedByAlwaysOnProperty =
            DependencyProperty.Register("LockedByAlwaysOn", typeof(bool), typeof(SettingsItemCheckboxControl),
                new PropertyMetadata(false, LockedChanged));

        public static readonly DependencyProperty LockedByAutoWifiSecProperty =
            DependencyProperty.Register("LockedByAutoWifiSec", typeof(bool), typeof(SettingsItemCheckboxControl),
                new PropertyMetadata(false, LockedChanged));


        /// <summary>
        /// Derived as the OR of the three lock flags; it has no callback of its own, so setting it
        /// directly changes none of the other display properties.
        /// </summary>
        public static readonly DependencyProperty LockedProperty =
            DependencyProperty.Register("Locked", typeof(bool), typeof(SettingsItemCheckboxControl),
                new PropertyMetadata());

        /// <summary>
        /// Chooses between the two display modes in LockedChanged: showing the current value with a
        /// lock icon, or hiding the toggle behind admin text.
        /// </summary>
        public static readonly DependencyProperty ShowValueWhenLockedProperty =
            DependencyProperty.Register("ShowValueWhenLocked", typeof(bool),
                typeof(SettingsItemCheckboxControl), new PropertyMetadata(false, LockedChanged));

        /// <summary>
        /// Defaults to true so an unlocked row is interactive before LockedChanged has ever run.
        /// </summary>
        public static readonly DependencyProperty ToggleEnabledProperty =
            DependencyProperty.Register("ToggleEnabled", typeof(bool), typeof(SettingsItemCheckboxControl),
                new PropertyMetadata(true));

        public static readonly DependencyProperty ShowAdminTextProperty =
            DependencyProperty.Register("ShowAdminText", typeof(bool), typeof(SettingsItemCheckboxControl),
                new PropertyMetadata());

        /// <summary>
        /// Defaults to true, matching what LockedChanged produces when nothing is locked.
        /// </summary>
        public static readonly DependencyProperty ShowToggleProperty =
            DependencyProperty.Register("ShowToggle", typeof(bool), typeof(SettingsItemCheckboxControl),
                new PropertyMetadata(true));

        public static readonly DependencyProperty ShowLockIconProperty =
            DependencyProperty.Register("ShowLockIcon", typeof(bool), typeof(SettingsItemCheckboxControl),
                new PropertyMetadata());

        public static readonly DependencyProperty CheckedProperty =
            DependencyProperty.Register("Checked", typeof(bool), typeof(SettingsItemCheckboxControl),
                new PropertyMetadata());

        /// <summary>
        /// WPF calls this only when one of the four watched properties really changes value. It
        /// rebuilds every derived property from scratch, so the result does not depend on the
        /// previous derived values.
        /// </summary>
        private static void LockedChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var checkboxControl = d as SettingsItemCheckboxControl;
            if (checkboxControl != null)
            {
                checkboxControl.Locked = (checkboxControl.LockedByAdmin || checkboxControl.LockedByAlwaysOn || checkboxControl.LockedByAutoWifiSec);

                // The always-on and automatic Wi-Fi security locks count as overridable, while the
                // admin lock does not. This distinction only matters when ShowValueWhenLocked is
                // true.
                bool isOverridable = checkboxControl.LockedByAlwaysOn || checkboxControl.LockedByAutoWifiSec;

                // Example: LockedByAdmin true and ShowValueWhenLocked true give Locked true and
                // isOverridable false. The result is ShowToggle true, ShowLockIcon true, no admin
                // text and ToggleEnabled false, so the value stays visible but cannot be changed.
                if (checkboxControl.ShowValueWhenLocked)
                {
                    checkboxControl.ShowAdminText = false;
                    checkboxControl.ShowToggle = !isOverridable;
                    checkboxControl.ShowLockIcon = checkboxControl.LockedByAdmin;
                }
                else
                {
                    // Example: only LockedByAlwaysOn is true. Locked is then true, ShowAdminText
                    // false and ShowToggle false, so the row hides its toggle without showing the
                    // admin text.
                    checkboxControl.ShowAdminText = checkboxControl.LockedByAdmin;
                    checkboxControl.ShowToggle = !checkboxControl.Locked;
                    checkboxControl.ShowLockIcon = false;
                }

                // Applied in both modes, so any lock source disables the toggle even where it
                // stays visible.
                checkboxControl.ToggleEnabled = !checkboxControl.Locked;
            }
        }

        public string SubitemText
        {
            get { return (string)GetValue(SubitemTextProperty); }
            set { SetValue(SubitemTextProperty, value); }
        }

        public string TooltipText
        {
            get { return (string)GetValue(TooltipTextProperty); }
            set { SetValue(TooltipTextProperty, value); }
        }

        public bool LockedByAdmin
        {
            get { return (bool)GetValue(LockedByAdminProperty); }
            set
            {
                // Bindings and XAML set the property through SetValue directly and skip this
                // wrapper. The line below therefore adds nothing beyond what LockedChanged already
                // computes, and clearing to false relies on that callback alone.
                SetValue(LockedByAdminProperty, value);
                if (value)
                {
                    SetValue(LockedProperty, true);
                }
            }
        }

        public bool LockedByAlwaysOn
        {
            get { return (bool)GetValue(LockedByAlwaysOnProperty); }
            set
            {
                SetValue(LockedByAlwaysOnProperty, value);
                if (value)
                {
                    SetValue(LockedProperty, true);
                }
            }
        }

        public bool LockedByAutoWifiSec
        {
            get { return (bool)GetValue(LockedByAutoWifiSecProperty); }
            set
            {
                SetValue(LockedByAutoWifiSecProperty, value);
                if (value)
                {
                    SetValue(LockedProperty, true);
                }
            }
        }

        /// <summary>
        /// Kept in step with the three lock flags by LockedChanged and by the lock setters; a
        /// direct write holds only until the next lock change.
        /// </summary>
        public bool Locked
        {
            get { return (bool)GetValue(LockedProperty); }
            set { SetValue(LockedProperty, value); }
        }

        public bool ShowValueWhenLocked
        {
            get { return (bool)GetValue(ShowValueWhenLockedProperty); }
            set { SetValue(ShowValueWhenLockedProperty, value); }
        }

        public bool ToggleEnabled
        {
            get { return (bool)GetValue(ToggleEnabledProperty); }
            set { SetValue(ToggleEnabledProperty, value); }
        }

        public bool ShowAdminText
        {
            get { return (bool)GetValue(ShowAdminTextProperty); }
            set { SetValue(ShowAdminTextProperty, value); }
        }

        public bool ShowToggle
        {
            get { return (bool)GetValue(ShowToggleProperty); }
            set { SetValue(ShowToggleProperty, value); }
        }

        public bool ShowLockIcon
        {
            get { return (bool)GetValue(ShowLockIconProperty); }
            set { SetValue(ShowLockIconProperty, value); }
        }

        public bool Checked
        {
            get { return (bool)GetValue(CheckedProperty); }
            set { SetValue(CheckedProperty, value); }
        }
    }
}
