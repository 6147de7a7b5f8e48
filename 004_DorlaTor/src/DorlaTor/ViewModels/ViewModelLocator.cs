using DorlaTor.ViewModel;

namespace DorlaTor.ViewModels;

/// <summary>
/// The view models the older pages look up: the main page's, which the app-context holder keeps once the main
/// page has made it (null before).
/// </summary>
public class ViewModelLocator
{
    public static MainPageVm MainVmStatic => WpfApplication.GetInstance().GetAppSettings().MainPageVm;

    public MainPageVm MainPageVm => MainVmStatic;
}
