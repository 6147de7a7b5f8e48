/*
 * Holds four shared location groups, sorted by `Order` from 0 to 3, and looks them up by header
 * text. Each field is a single static instance, so a change such as toggling `IsExpanded` is seen
 * everywhere the group is used.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using DorlaTor.Core.Properties;
using DorlaTor.ViewModel;

namespace DorlaTor.ViewModel
{
    public static class LocationGroups
    {
        /// <summary>
        /// Only this group hides its header, and the static constructor gives it no icon.
        /// </summary>
        public static readonly LocationGroupVm HeaderlessGroupOnTop = new LocationGroupVm()
        {
            HeaderText = "HeaderlessGroup",
            IsHeaderVisible = false,
            IsExpanded = true,
            Order = 0,
        };
        public static readonly LocationGroupVm QuickAccess = new LocationGroupVm()
        {
            HeaderText = "QuickAccessGroup",
            Order = 1,
            IsExpanded = true
        };
        public static readonly LocationGroupVm PrivateLocations = new LocationGroupVm()
        {
            HeaderText = "PrivateNetworksGroup",
            Order = 2,
            IsExpanded = true
        };
        public static readonly LocationGroupVm SharedLocations = new LocationGroupVm()
        {
            HeaderText = "SharedNetworksGroup",
            Order = 3,
            IsAllowExpanding = true
        };
        /// <summary>
        /// Icons are loaded only when a WPF application object exists; otherwise the groups keep a
        /// null `HeaderIcon`.
        /// </summary>
        static LocationGroups()
        {
            if (WpfApplication.Current != null)
            {
                QuickAccess.HeaderIcon = WpfApplication.Current.ApplicationServices().ImageProvider.LoadImage(@"/Skin/images/vpnlist/group-favorite.png");
                PrivateLocations.HeaderIcon = WpfApplication.Current.ApplicationServices().ImageProvider.LoadImage(@"/Skin/images/vpnlist/group-private.png");
                SharedLocations.HeaderIcon = WpfApplication.Current.ApplicationServices().ImageProvider.LoadImage(@"/Skin/images/vpnlist/group-public.png");
            }
        }

        /// <summary>
        /// Builds a new array on every access, listing the groups in `Order` sequence.
        /// </summary>
        static LocationGroupVm[] AllGroups => new[] {
            HeaderlessGroupOnTop,
            QuickAccess,
            PrivateLocations,
            SharedLocations,
        };

        /// <summary>
        /// Matching ignores case, so "quickaccessgroup" returns `QuickAccess`; an unknown name
        /// returns null, and a null `name` throws because `Equals` is called on it.
        /// </summary>
        public static LocationGroupVm FindByName(string name)
        {
            return AllGroups.FirstOrDefault(g => name.Equals(g?.HeaderText, StringComparison.OrdinalIgnoreCase));
        }
    }    
}
