/*
 * Plain JSON data shape for a user profile, where Newtonsoft attributes map each property to a key
 * containing spaces.
 */
using System;
using Newtonsoft.Json;

namespace TenantSettings
{
    public class UserProfile
    {
        [JsonProperty("user id")]
        public string UserId { get; set; }

        [JsonProperty("tenant id")]
        public string TenantId { get; set; }

        [JsonProperty("belongs to")]
        public string[] Groups { get; set; }

        [JsonProperty("cats resolver")]
        public CatResolver CatsResolver { get; set; }

        /// <summary>
        /// Typed as Object, so Json.NET loads JSON objects and arrays here as JToken trees.
        /// </summary>
        [JsonProperty("rules")]
        public Object Rules { get; set; }
    }
}
