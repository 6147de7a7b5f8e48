/*
 * Wraps a TenantRequest read from the JSON key "firefly".
 */
using Newtonsoft.Json;

namespace Firefly
{
    public class FireflyPolicy
    {
        private Requests.TenantRequest _firefly;
        [JsonProperty("firefly")]
        public Requests.TenantRequest Firefly { get => _firefly; set => _firefly = value; }
    }
}
