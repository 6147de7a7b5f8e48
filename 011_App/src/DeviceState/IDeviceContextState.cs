using DorlaTor.Core.Sdp;

namespace DeviceState
{
    /// <summary>
    /// The members of the device's session state that the SDPv2 manager reads and the first
    /// declaration (DeviceSessionState/IDeviceSessionState.cs) lacks: the client certificates and
    /// the application's name and version.
    /// </summary>
    public partial interface IDeviceContextState
    {
        SdpCertificates Certificates { get; }

        string AppName { get; }

        string AppVersion { get; }
    }
}
