using DorlaTor.Core.Sdp;

namespace DeviceState
{
    /// <summary>
    /// The members of the device's session state that the SDPv2 manager and the sign-in read and
    /// the first declaration (DeviceSessionState/IDeviceSessionState.cs) lacks: the client
    /// certificates, the application's name and version and the SWG engine's version.
    /// </summary>
    public partial interface IDeviceContextState
    {
        SdpCertificates Certificates { get; }

        string AppName { get; }

        string AppVersion { get; }

        string FireflyVersion { get; set; }
    }
}
