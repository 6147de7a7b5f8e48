using GalaSoft.MvvmLight;

namespace DorlaTor.ViewModel
{
    /// <summary>
    /// The free-trial signup page's model: the page switches to its continue view when
    /// IsOnContinueView turns true.
    /// </summary>
    public class FreeTrialSignupVm : ViewModelBase
    {
        private bool isOnContinueView;

        public bool IsOnContinueView
        {
            get => isOnContinueView;
            set => Set(ref isOnContinueView, value);
        }
    }
}
