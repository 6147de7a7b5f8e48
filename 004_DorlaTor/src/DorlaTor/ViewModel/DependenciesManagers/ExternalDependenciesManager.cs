/*
 * Holds six injected wrappers for platform services: application, dispatcher, navigation,
 * background worker, auth URL parser and trusted-network dialog. It exposes each one through a
 * read-only property, so a view model or window can take all of them as a single constructor
 * argument. Nothing is created or checked here, and each property returns exactly the instance
 * passed in.
 */
using DorlaTor.ViewModel.ExternalModulesWrappers;
using DorlaTor.ViewModel.Wrappers.ExternalModulesWrappers;

namespace DorlaTor.ViewModel.DependenciesManagers;

public class ExternalDependenciesManager
{
    readonly IApplicationWrapper application;
    readonly IApplicationDispatcherWrapper applicationDispatcher;
    readonly INavigationServiceWrapper navigationService;
    readonly IBackgroundWorkerWrapper backgroundWorker;
    readonly IAuthUrlParserWrapper authUrlParser;
    readonly ITrustedNetworkDialogService trustedNetworkDialogService;
    
    public IApplicationWrapper Application => application;
    public IApplicationDispatcherWrapper ApplicationDispatcher => applicationDispatcher;
    public INavigationServiceWrapper NavigationService => navigationService;
    public IBackgroundWorkerWrapper BackgroundWorker => backgroundWorker;
    public IAuthUrlParserWrapper AuthUrlParser => authUrlParser;
    public ITrustedNetworkDialogService TrustedNetworkDialogService => trustedNetworkDialogService;
    
    /// <summary>
    /// The arguments are stored as given, with no null checks. A missing dependency shows up only
    /// when a consumer reads its property and uses it.
    /// </summary>
    public ExternalDependenciesManager(
        IApplicationWrapper applicationWrapper,
        IApplicationDispatcherWrapper applicationDispatcher,
        INavigationServiceWrapper navigationService,
        IBackgroundWorkerWrapper backgroundWorker,
        IAuthUrlParserWrapper authUrlParser,
        ITrustedNetworkDialogService trustedNetworkDialogService)
    {
        // The parameter name differs from the field name, so this line needs no "this." prefix,
        // unlike the lines after it.
        application = applicationWrapper;
        this.applicationDispatcher = applicationDispatcher;
        this.navigationService = navigationService;
        this.backgroundWorker = backgroundWorker;
        this.authUrlParser = authUrlParser;
        this.trustedNetworkDialogService = trustedNetworkDialogService;
    }
}
