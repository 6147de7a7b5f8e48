using Newtonsoft.Json;

namespace DorlaTor.Core.WebApiForSmb
{
    /// <summary>
    /// The backend's answer to a device registration or certificate renewal: the device's id, its
    /// signed client certificate and the SDP root certificate, both PEM.
    /// </summary>
    public class DeviceCertificate
    {
        [JsonProperty("deviceId")]
        public string DeviceId { get; set; }

        [JsonProperty("certificate")]
        public string Certificate { get; set; }

        [JsonProperty("rootCertificate")]
        public string RootCertificate { get; set; }
    }
}
