using System.CodeDom.Compiler;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.ComponentModel;

namespace NotifyCache
{
    [SuppressMessage("ReSharper", "InconsistentNaming")]
    [GeneratedCode("PropertyChanged.Fody", "3.3.1.0")]
    [DebuggerNonUserCode]
    internal static class EventArgsCache
    {
        internal static readonly PropertyChangedEventArgs ChangeTabCommand = new PropertyChangedEventArgs("ChangeTabCommand");
        internal static readonly PropertyChangedEventArgs ExitCommand = new PropertyChangedEventArgs("ExitCommand");
        internal static readonly PropertyChangedEventArgs HeaderIcon = new PropertyChangedEventArgs("HeaderIcon");
        internal static readonly PropertyChangedEventArgs HeaderText = new PropertyChangedEventArgs("HeaderText");
        internal static readonly PropertyChangedEventArgs IsAllowExpanding = new PropertyChangedEventArgs("IsAllowExpanding");
        internal static readonly PropertyChangedEventArgs IsError = new PropertyChangedEventArgs("IsError");
        internal static readonly PropertyChangedEventArgs IsExpanded = new PropertyChangedEventArgs("IsExpanded");
        internal static readonly PropertyChangedEventArgs IsHeaderVisible = new PropertyChangedEventArgs("IsHeaderVisible");
        internal static readonly PropertyChangedEventArgs IsQuickAccess = new PropertyChangedEventArgs("IsQuickAccess");
        internal static readonly PropertyChangedEventArgs IsVisible = new PropertyChangedEventArgs("IsVisible");
        internal static readonly PropertyChangedEventArgs Label = new PropertyChangedEventArgs("Label");
        internal static readonly PropertyChangedEventArgs MinimizeCommand = new PropertyChangedEventArgs("MinimizeCommand");
        internal static readonly PropertyChangedEventArgs NextButtonText = new PropertyChangedEventArgs("NextButtonText");
        internal static readonly PropertyChangedEventArgs NextPageCommand = new PropertyChangedEventArgs("NextPageCommand");
        internal static readonly PropertyChangedEventArgs Order = new PropertyChangedEventArgs("Order");
        internal static readonly PropertyChangedEventArgs SelectedPageIndex = new PropertyChangedEventArgs("SelectedPageIndex");
        internal static readonly PropertyChangedEventArgs ShowDivider = new PropertyChangedEventArgs("ShowDivider");
        internal static readonly PropertyChangedEventArgs Tooltip = new PropertyChangedEventArgs("Tooltip");
        internal static readonly PropertyChangedEventArgs Value = new PropertyChangedEventArgs("Value");
    }

}
