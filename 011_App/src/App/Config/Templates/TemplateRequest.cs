using Newtonsoft.Json;

namespace App.Config.Templates
{
    /// <summary>
    /// Asks for the data named by a template; deserializing fails when "template" is absent.
    /// </summary>
    public class TemplateRequest
    {
        /// <summary>
        /// A template which specifies the type of data to be requested. Required.
        /// </summary>
        [JsonProperty("template", Required = Required.Always)]
        public string template { get; set; }

        /// <summary>
        /// Specifies template parameters. Optional.
        /// </summary>
        [JsonProperty("parameters")]
        public System.Collections.Generic.Dictionary<string, string> Parameters { get; set; }
    }
}
