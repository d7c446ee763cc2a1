/*
 * Holds a version string and result items, read from JSON by Newtonsoft.
 */
using Newtonsoft.Json;

namespace RenbeDor.Models.Messages
{
    public class T2RaDefinition
    {
        [JsonProperty(PropertyName = "ver")]
        public string Ver { get; set; }
        [JsonProperty(PropertyName = "results")]
        public ResultItem[] Results { get; set; }
    }
}
