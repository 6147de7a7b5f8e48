/*
 * Selection flag for one welcome-page slide, without change notification.
 */
namespace DorlaTor.ViewModel
{
    public class WelcomePageSlideVm
    {
        public bool IsSelected { get; set; }
    }
}
