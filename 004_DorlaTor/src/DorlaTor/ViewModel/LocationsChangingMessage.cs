using GalaSoft.MvvmLight.Messaging;

namespace DorlaTor.ViewModel
{
    /// <summary>
    /// The location list is about to be rebuilt; the older networks page (Views/LocationPage) blurs its lists
    /// until the matching LocationsChangedMessage.
    /// </summary>
    public class LocationsChangingMessage : MessageBase
    {
    }
}
