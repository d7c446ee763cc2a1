/*
 * Holds one query read from JSON by Newtonsoft, with each property bound to the short key in its
 * attribute. The numeric fields are nullable, so a key missing from the input leaves null rather
 * than 0.
 */
using Newtonsoft.Json;

namespace RenbeDor.Models.Messages
{
    public class Query
    {
        [JsonProperty(PropertyName = "id")]
        public int? Id { get; set; }
        [JsonProperty(PropertyName = "exp")]
        public int? Exp { get; set; }
        [JsonProperty(PropertyName = "currmode")]
        public int? Currmode { get; set; }
        [JsonProperty(PropertyName = "time")]
        public int? Time { get; set; }
        /// <summary>
        /// Bound to the JSON key s_no, not to a key named after the property.
        /// </summary>
        [JsonProperty(PropertyName = "s_no")]
        public int? Numbering { get; set; }
        [JsonProperty(PropertyName = "mode")]
        public int? Mode { get; set; }
        [JsonProperty(PropertyName = "target")]
        public int? Target { get; set; }
        [JsonProperty(PropertyName = "title")]
        public string Title { get; set; }
        [JsonProperty(PropertyName = "options")]
        public string[] Options { get; set; }
        [JsonProperty(PropertyName = "max")]
        public int? Max { get; set; }
        [JsonProperty(PropertyName = "min")]
        public int? Min { get; set; }
    }
}
