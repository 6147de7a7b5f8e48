/*
 * Carries a DNS resolver list and an OpenVPN config template as event data, each stored by a
 * setter and read back by its getter, and null until set.
 */
using System;

namespace RuntimeSettingsEvents;

/// <summary>
/// Event arguments carrying the runtime settings pushed by the UI.
/// </summary>
public class RuntimeSettingsChangedArgs : EventArgs
{
    /// <summary>
    /// The array reference is stored and returned as is, so any change a caller makes to its
    /// elements is seen by every later reader.
    /// </summary>
    private string[] _networkDomainNameResolvers;
    private string _openVpnConfigTemplate;

    public string[] GetNetworkDomainNameResolvers()
    {
        return _networkDomainNameResolvers;
    }

    public void SetNetworkDomainNameResolvers(string[] resolvers)
    {
        _networkDomainNameResolvers = resolvers;
    }

    public string GetOpenVpnConfigTemplate()
    {
        return _openVpnConfigTemplate;
    }

    public void SetOpenVpnConfigTemplate(string template)
    {
        _openVpnConfigTemplate = template;
    }
}
