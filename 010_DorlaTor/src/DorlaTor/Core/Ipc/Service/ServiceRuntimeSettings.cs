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
}
