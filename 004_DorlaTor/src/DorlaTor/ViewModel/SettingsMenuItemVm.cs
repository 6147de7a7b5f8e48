/*
 * Plain data for one settings menu entry; none of its setters raise change notifications.
 */
using System.Windows.Input;

namespace DorlaTor.ViewModel
{
    public class SettingsMenuItemVm
    {
        public string Text { get; set; }
        public bool IsSelected { get; set; }
        public string ImagePath { get; set; }
        public ICommand ClickCommand { get; set; }
    }
}
