/*
 * Global config update message whose body stays an untyped object.
 */
using Newtonsoft.Json;

namespace sdpv2.api.model
{
    public class SdpV2_GlobalConfigOnUpdateMessage : SdpV2Message<object>
    {
    }
}
