using System;

namespace DorlaTor.Core.Ipc.Model.Wifi;

/// <summary>
/// The Wi-Fi connection changed.
/// </summary>
public class WifiStatusEventArgs : EventArgs
{
    public WifiStatusEventArgs(WifiStatus newStatus)
    {
        NewStatus = newStatus;
    }

    public WifiStatus NewStatus { get; }
}
