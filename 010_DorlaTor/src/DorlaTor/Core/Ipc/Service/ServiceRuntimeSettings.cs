using System.Linq;
using DorlaTor.Core.WebApiInterface;

namespace DorlaTor.Core.Ipc.Service;

/// <summary>
/// Runtime settings a client passes to the service.
/// </summary>
public class ServiceRuntimeSettings
{
    /// <summary>
    /// Resolvers (from the global config) used to resolve network domain names.
    /// </summary>
    public string[] NetworkDomainNameResolvers { get; set; }

    public string OpenVpnConfigTemplate { get; set; }

    /// <summary>The settings an app config carries: its two network resolvers (those set) and OpenVPN template.</summary>
    public static ServiceRuntimeSettings FromAppConfig(IAppConfig appConfig)
    {
        return new ServiceRuntimeSettings
        {
            NetworkDomainNameResolvers = new[] { appConfig.PrimaryNetworkIpResolver, appConfig.SecondaryNetworkIpResolver }
                .Where(resolver => !string.IsNullOrWhiteSpace(resolver)).ToArray(),
            OpenVpnConfigTemplate = appConfig.OpenVpnConfigTemplate,
        };
    }
}
