/*
 * Observable list of location view models that adds no members of its own.
 */
using System.Collections.ObjectModel;

namespace DorlaTor.ViewModel
{
    public class LocationsVm : ObservableCollection<LocationVm>
    {
    }
}
