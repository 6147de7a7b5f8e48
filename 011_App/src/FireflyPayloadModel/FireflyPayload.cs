/*
 * Wraps one tenant request so that it serializes under the JSON key "firefly".
 */
using FireflyDataModel;
namespace FireflyPayloadModel
{
    public class FireflyPayload
    {
        private Requests.TenantRequest firefly;
        [Newtonsoft.Json.JsonProperty("firefly")]
        public Requests.TenantRequest Firefly
        {
            get => firefly;
            set => firefly = value;
        }
    }
}
