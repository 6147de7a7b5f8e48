/*
 * Models the JSON connection parameters: connection data (address, tenant, device, key and
 * certificate material, a China-agent flag) and agent data (platform, app and OS versions,
 * optional modules), each property mapped to a camelCase JSON key by Newtonsoft attributes.
 * FromJson and ToJson convert between a JSON string and this object, and the Get helpers read
 * single connection fields without throwing.
 */
using Newtonsoft.Json;

namespace sdpv2.api.model
{
    public class SdpV2ConnectionParams
    {
        [JsonProperty("connectionData")]
        public required ConnectionData ConnectionData { get; set; }

        [JsonProperty("agentData")]
        public required AgentData AgentData { get; set; }

        public static SdpV2ConnectionParams FromJson(string json)
        {
            // Malformed JSON makes this call throw a reader exception, while input such as the
            // literal null yields a null result.
            var connectionParams = JsonConvert.DeserializeObject<SdpV2ConnectionParams>(json);
            // A null result is turned into an exception, so callers never receive a null params
            // object.
            if (connectionParams == null)
            {
                throw new JsonSerializationException("Deserialization failed: The provided JSON is invalid or does not match the expected structure.");
            }

            return connectionParams;
        }

        public string ToJson()
        {
            return JsonConvert.SerializeObject(this);
        }

        public string? GetAddress()
        {
            // The null-conditional returns null rather than throwing when ConnectionData is null,
            // for example after deserializing JSON that lacks connectionData.
            return ConnectionData?.Address;
        }

        public string? GetTenantId()
        {
            return ConnectionData?.TenantId;
        }
    }

    public class ConnectionData
    {
        [JsonProperty("address")]
        public string? Address { get; set; }

        [JsonProperty("tenantId")]
        public string? TenantId { get; set; }

        [JsonProperty("deviceId")]
        public string? DeviceId { get; set; }

        [JsonProperty("privateKey")]
        public string? PrivateKey { get; set; }

        [JsonProperty("clientCertificate")]
        public string? ClientCertificate { get; set; }

        [JsonProperty("certificateAuthority")]
        public string? CertificateAuthority { get; set; }

        /// <summary>
        /// A payload without agentInChina leaves this false.
        /// </summary>
        [JsonProperty("agentInChina")]
        public bool AgentInChina { get; set; }
    }

    public class AgentData
    {
        [JsonProperty("platform")]
        public string? Platform { get; set; }

        [JsonProperty("appName")]
        public string? AppName { get; set; }

        [JsonProperty("appVersion")]
        public string? AppVersion { get; set; }

        [JsonProperty("osVersion")]
        public string? OsVersion { get; set; }

        [JsonProperty("agentModules")]
        public AgentModules? AgentModules { get; set; }
    }

    public class AgentModules
    {
        [JsonProperty("firefly")]
        public FireflyModule? Firefly { get; set; }
    }

    public class FireflyModule
    {
        [JsonProperty("version")]
        public string? Version { get; set; }
    }
}
