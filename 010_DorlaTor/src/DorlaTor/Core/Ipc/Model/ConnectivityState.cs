using Windows.Networking.Connectivity;

namespace DorlaTor.Core.Ipc.Model;

/// <summary>
/// Internet reachability of the device as the service sees it: the connectivity level of the
/// internet profile and whether airplane mode was on. Equal values are the same state.
/// </summary>
public record ConnectivityState(NetworkConnectivityLevel ConnectivityLevel, bool WasAirplaneModeOn)
{
    public bool HadInternetAccess() => ConnectivityLevel == NetworkConnectivityLevel.InternetAccess;
}
