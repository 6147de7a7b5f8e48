/*
 * Code-behind whose constructor only loads the control's XAML-defined layout through
 * InitializeComponent.
 */
namespace DorlaTor.Views.MainPageControls.TabHomeScreen
{
    public partial class UcTrustedNetwork
    {
        public UcTrustedNetwork()
        {
            InitializeComponent();
        }
    }
}
