namespace DorlaTor.Core.Sdp.Models
{
    /// <summary>
    /// The device is on no trusted network.
    /// </summary>
    public class UntrustedNetworkStatus : NetworkStatusBase
    {
    }
}
