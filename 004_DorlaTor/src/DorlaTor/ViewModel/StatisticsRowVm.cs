/*
 * Holds one bindable statistics row: an automation id, label key and visibility setting fixed at
 * construction, plus display state (label, value, error flag, tooltip, visibility, divider) that
 * callers update. Each setter compares the new value with the stored one and raises
 * PropertyChanged only when they differ, so repeated updates with the same data cause no
 * rebinding.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace DorlaTor.ViewModel
{
    public class StatisticsRowVm : INotifyPropertyChanged
    {
        private readonly string _automationId;
        private readonly string _labelKey;
        private readonly RowVisibility _visibility;
        private string _label;
        /// <summary>
        /// Until a value is assigned the row shows a dash, and assigning that same dash raises no
        /// notification.
        /// </summary>
        private string _value = "—";
        private bool _isError;
        private string _tooltip;
        private bool _isVisible;
        private bool _showDivider;

        public string AutomationId => _automationId;
        public string LabelKey => _labelKey;
        public RowVisibility Visibility => _visibility;

        public string Label
        {
            get => _label;
            set
            {
                // Ordinal comparison is case-sensitive and treats two nulls as equal, so changing
                // "ms" to "MS" notifies but null to null does not.
                if (string.Equals(_label, value, StringComparison.Ordinal)) return;
                _label = value;
                OnPropertyChanged(nameof(Label));
            }
        }

        public string Value
        {
            get => _value;
            set
            {
                if (string.Equals(_value, value, StringComparison.Ordinal)) return;
                _value = value;
                OnPropertyChanged(nameof(Value));
            }
        }

        public bool IsError
        {
            get => _isError;
            set
            {
                if (_isError == value) return;
                _isError = value;
                OnPropertyChanged(nameof(IsError));
            }
        }

        public string Tooltip
        {
            get => _tooltip;
            set
            {
                if (string.Equals(_tooltip, value, StringComparison.Ordinal)) return;
                _tooltip = value;
                OnPropertyChanged(nameof(Tooltip));
            }
        }

        public bool IsVisible
        {
            get => _isVisible;
            set
            {
                if (_isVisible == value) return;
                _isVisible = value;
                OnPropertyChanged(nameof(IsVisible));
            }
        }

        public bool ShowDivider
        {
            get => _showDivider;
            set
            {
                if (_showDivider == value) return;
                _showDivider = value;
                OnPropertyChanged(nameof(ShowDivider));
            }
        }

        /// <summary>
        /// Label is not set here, so it stays null until a caller assigns it, and the first
        /// non-null assignment raises a change.
        /// </summary>
        public StatisticsRowVm(string automationId, string labelKey, RowVisibility visibility)
        {
            _automationId = automationId;
            _labelKey = labelKey;
            _visibility = visibility;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// When called without an argument from inside a property, CallerMemberName supplies that
        /// property's name; the setters here pass nameof explicitly instead.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            OnPropertyChanged(new PropertyChangedEventArgs(propertyName));
        }

        protected void OnPropertyChanged(PropertyChangedEventArgs eventArgs)
        {
            // With no subscribers the null-conditional call does nothing instead of throwing a
            // NullReferenceException.
            PropertyChanged?.Invoke(this, eventArgs);
        }
    }
}
