using GalaSoft.MvvmLight.Messaging;

namespace DorlaTor.ViewModel
{
    /// <summary>
    /// The location list was rebuilt; the older networks page (Views/LocationPage) refreshes its views.
    /// </summary>
    public class LocationsChangedMessage : MessageBase
    {
    }
}
