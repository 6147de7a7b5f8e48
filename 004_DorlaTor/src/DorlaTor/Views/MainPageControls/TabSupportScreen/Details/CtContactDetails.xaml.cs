/*
 * Fills a contact details view model with support phone numbers from the app configuration. It
 * keeps the list current by rebuilding it on each AppConfigChanged event and passes language
 * changes on to the view model.
 */
using System.Windows.Controls;
using DorlaTor.ViewModels;
using DorlaTor.Core.WebApiInterface;
using DorlaTor.Languages;

namespace DorlaTor.Views.MainPageControls.TabSupportScreen.Details
{
    /// <summary>
    /// Interaction logic for CtContactDetails.xaml
    /// </summary>
    public partial class CtContactDetails : UserControl
    {
        public CtContactDetails()
        {
            InitializeComponent();
            LanguageManager.LanguageChanged += OnLanguageChanged;
            _viewModel = new ContactDetailsViewModel();
            // The view model is filled before DataContext is set, so bindings read the first
            // values when they attach; a missing config or phone list gives null.
            _viewModel.SupportPhones = WebApi.AppConfig?.SupportPhones?.ToArray();
            this.DataContext = _viewModel;
            WpfApplication.GetInstance().GetServiceHub().AppConfigChanged += BindDataModel;
        }

        private void BindDataModel(DorlaTor.Core.WebApiInterface.IAppConfig config)
        {
            _viewModel.SupportPhones = config?.SupportPhones?.ToArray();
            _viewModel.UpdateProperties();
        }

        private ContactDetailsViewModel _viewModel;

        private void OnLanguageChanged(string cultureCode)
        {
            _viewModel.OnLanaguageChanged(cultureCode);
        }
    }
}
