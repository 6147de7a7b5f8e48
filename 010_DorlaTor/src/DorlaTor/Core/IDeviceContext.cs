using DorlaTor.Core.Sdp;
using System;

namespace DorlaTor.Core
{
    /// <summary>
    /// The device as the SDP knows it: its identity, its tenant and the session it holds.
    /// </summary>
    public interface IDeviceContext
    {
        string DeviceId { get; }

        string TenantId { get; }

        string CountryCode { get; }

        Session SdpSession { get; }

        /// <summary>
        /// Raised whenever the client certificates are (re)loaded.
        /// </summary>
        event EventHandler OnCertificatesRefreshed;
    }
}
