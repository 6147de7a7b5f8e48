/*
 * Command result carried as an event message, with four plain properties. Each property maps to a
 * fixed JSON name and is marked Required.Always, so Newtonsoft.Json rejects deserializing input
 * that lacks any of these keys or gives one of them a null value.
 */
using Newtonsoft.Json;

namespace CommandResults
{
    public class CommandResult : Messages.EventMessageBase
    {
        private ulong totalExecutionTime;

        private bool status;

        private string output;

        private string unit;

        [JsonProperty("totalExecutionTime", Required = Required.Always)]
        public ulong TotalExecutionTime
        {
            get
            {
                return totalExecutionTime;
            }
            set
            {
                totalExecutionTime = value;
            }
        }

        [JsonProperty("status", Required = Required.Always)]
        public bool Status
        {
            get
            {
                return status;
            }
            set
            {
                status = value;
            }
        }

        /// <summary>
        /// Output and Unit are strings, so under Required.Always a null here is rejected just like
        /// a missing key.
        /// </summary>
        [JsonProperty("output", Required = Required.Always)]
        public string Output
        {
            get
            {
                return output;
            }
            set
            {
                output = value;
            }
        }

        [JsonProperty("unit", Required = Required.Always)]
        public string Unit
        {
            get
            {
                return unit;
            }
            set
            {
                unit = value;
            }
        }
    }
}
