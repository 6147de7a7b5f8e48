/*
 * Presents an "Automatic" list entry that mirrors another location's view model: Group, LocationId
 * and IsPrivateLocation read the wrapped view model, while name, list text and flag image are
 * fixed. Those delegated members need UpdateLocation to have run first, which the second
 * constructor does.
 */
using System.Windows.Media.Imaging;
using DorlaTor.Core.Models;
using DorlaTor.Imaging;
using DorlaTor.Languages;

namespace DorlaTor.ViewModel
{
    public class AutomaticLocationVm(Location location, IImageLoader imageProvider) : LocationVm(location)
    {
        private LocationVm locationVm;
        private readonly BitmapImage listItemImage = imageProvider.GetLocationFlag("automatic");
        private IImageLoader _imageProvider = imageProvider;

        /// <summary>The automatic entry for the given location of the list.</summary>
        public AutomaticLocationVm(LocationVm locVm, DependenciesManagers.InternalDependenciesManager dependencies)
            : this(locVm.Location, dependencies.ImageProvider)
        {
            UpdateLocation(locVm);
        }

        /// <summary>
        /// One less than the base order, so base order 5 gives 4 and this entry sorts ahead of
        /// entries with order 5.
        /// </summary>
        public override int ListItemOrder => base.ListItemOrder - 1;

        public override LocationGroupVm Group => locationVm.Group;

        public override string LocationId
        {
            get { return locationVm.LocationId; }
        }

        public override string Name
        {
            get { return Resources.AutomaticLocation; }
        }

        public override string ListItemName => Resources.Automatic;

        public override BitmapImage ListItemImage => listItemImage;

        public override bool IsPrivateLocation
        {
            get { return locationVm.IsPrivateLocation; }
        }

        public override bool IsVirtualLocation => false;

        public void UpdateLocation(LocationVm locVm)
        {
            // Replacing both the wrapped view model and the base location keeps delegated members
            // and base state on the same location.
            locationVm = locVm;
            base.UpdateLocation(locVm.Location);
        }

        public void ChangeLanguage(string cultureCode)
        {
            // The culture is set first, so the two notifications make bindings reread Name and
            // ListItemName in the new language.
            LanguageManager.SetThreadCulture(cultureCode);
            RaisePropertyChanged("Name");
            RaisePropertyChanged("ListItemName");
        }
    }
}
