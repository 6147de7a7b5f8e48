/*
 * Bundles five wrapper objects passed to the constructor. Each is stored in a readonly field and
 * exposed through a getter-only property, so none can be swapped after construction. Arguments are
 * kept as given, with no null checks.
 */
using DorlaTor.ViewModel.Wrappers;
using DorlaTor.ViewModel.Wrappers.StaticModulesWrappers;

namespace DorlaTor.ViewModel.DependenciesManagers;

public class StaticDependenciesManager
{
    private readonly IDorlaTorAppWrapper dorlaTorAppWrapper;

    private readonly IAppCommandsWrapper appCommandsWrapper;

    private readonly DeviceContracts.IDeviceInfoProvider wifiListenerWrapper;

    private readonly IBrowserWrapper browser;

    private readonly IWhoAmIWrapper whoAmI;

    public IDorlaTorAppWrapper DorlaTorApp => dorlaTorAppWrapper;

    public IAppCommandsWrapper AppCommands => appCommandsWrapper;

    /// <summary>
    /// Exposed under the name WifiListener, although callers see only the members of
    /// DeviceContracts.IDeviceInfoProvider.
    /// </summary>
    public DeviceContracts.IDeviceInfoProvider WifiListener => wifiListenerWrapper;

    public IBrowserWrapper Browser => browser;

    public IWhoAmIWrapper WhoAmI => whoAmI;

    public StaticDependenciesManager(IDorlaTorAppWrapper dorlaTorAppWrapper, IAppCommandsWrapper appCommandsWrapper, DeviceContracts.IDeviceInfoProvider wifiListenerWrapper, IBrowserWrapper browser, IWhoAmIWrapper whoAmI)
    {
        this.dorlaTorAppWrapper = dorlaTorAppWrapper;
        this.appCommandsWrapper = appCommandsWrapper;
        this.wifiListenerWrapper = wifiListenerWrapper;
        this.browser = browser;
        this.whoAmI = whoAmI;
    }
}
