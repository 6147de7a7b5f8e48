/*
 * Describes the JSON shape of a state-changed event for Newtonsoft.Json. Deserialization fails if
 * state or current_state is missing, while data is an untyped object that may be null.
 */
using System;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;

namespace sdpv2
{
    namespace api
    {
        namespace events
        {
            public class State
            {
                [JsonProperty("current_state", Required = Required.Always)]
                public Int32 current_state { get; set; }

                [JsonProperty("data")]
                public JObject data { get; set; }
            }

            public class StateChangedEvent
            {
                [JsonProperty("state", Required = Required.Always)]
                public State state { get; set; }
            }
        }
    }
}
