/*
 * Groups eight application services, passed in through the constructor, into one object, so a view
 * model can take a single dependency instead of eight. The fields are public and writable. The
 * constructor stores each argument as given, with no null checks.
 */
using DorlaTor.Contracts;
using DorlaTor.Core.FeatureFlags;
using DorlaTor.Core.Ipc.Service;
using DorlaTor.Core.API;
using DorlaTor.Core.WebApiForSmb.Auth0.SilentSso;
using DorlaTor.Imaging;
using DorlaTor.SkinManagement;

namespace DorlaTor.ViewModel.DependenciesManagers;

public class InternalDependenciesManager
{
    /// <summary>
    /// Named AppContext but typed as the VPN service contract; the Info.IAppContext is held by
    /// ApplicationInfo below.
    /// </summary>
    public DorlaTor.Contracts.IVpnService AppContext;

    public AppHostContracts.IAppServices ApplicationServices;

    public DorlaTor.Imaging.IImageLoader ImageProvider;

    public ISkinManager SkinManager;

    public Info.IAppContext ApplicationInfo;

    public IVpnSvc VpnSvc;
    public IFeatureFlagService FeatureFlagService;
    public ISilentSsoLoginService SilentSsoLoginService;

    public InternalDependenciesManager(DorlaTor.Contracts.IVpnService appContext, AppHostContracts.IAppServices applicationServices, DorlaTor.Imaging.IImageLoader imageProvider, ISkinManager skinManager,
        Info.IAppContext applicationInfo, IVpnSvc vpnSvc, IFeatureFlagService featureFlagService, ISilentSsoLoginService silentSsoLoginService)
    {
        AppContext = appContext;
        ApplicationServices = applicationServices;
        ImageProvider = imageProvider;
        SkinManager = skinManager;
        ApplicationInfo = applicationInfo;
        VpnSvc = vpnSvc;
        FeatureFlagService = featureFlagService;
        SilentSsoLoginService = silentSsoLoginService;
    }
}
