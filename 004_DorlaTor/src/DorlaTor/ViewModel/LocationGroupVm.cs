/*
 * Bindable settings for one location-list group; the attribute adds change notification to all its
 * auto-properties at build time.
 */
using System.Windows.Media.Imaging;
using PropertyChanged;

namespace DorlaTor.ViewModel
{
	[AddINotifyPropertyChangedInterface]
	public class LocationGroupVm
	{
		public bool IsExpanded { get; set; }
		public bool IsHeaderVisible { get; set; } = true;
		public bool IsAllowExpanding { get; set; }
		public BitmapImage HeaderIcon { get; set; }
		public string HeaderText { get; set; }
		public int Order { get; set; }
	}
}
