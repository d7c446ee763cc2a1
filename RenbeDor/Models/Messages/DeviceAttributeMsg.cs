/*
 * JSON shape of a device-attribute message nested under the "da" key. Type and Action are
 * nullable, so an omitted key stays null rather than becoming 0. Ra2T and T2Ra hold the sub-blocks
 * keyed "ra2t" and "t2ra".
 */
using Newtonsoft.Json;

namespace RenbeDor.Models.Messages
{
    public class DeviceAttribute
    {
        [JsonProperty(PropertyName = "da")]
        public DeviceAttributeDefinition Da { get; set; }
    }

    public class DeviceAttributeDefinition
    {
        [JsonProperty(PropertyName = "ver")]
        public string Ver { get; set; }

        [JsonProperty(PropertyName = "type")]
        public int? Type { get; set; }

        [JsonProperty(PropertyName = "action")]
        public int? Action { get; set; }

        [JsonProperty(PropertyName = "status")]
        public string Status { get; set; }

        [JsonProperty(PropertyName = "statustext")]
        public string StatusText { get; set; }
        [JsonProperty(PropertyName = "ra2t")]
        public Ra2TDefinition Ra2T { get; set; }
        [JsonProperty(PropertyName = "t2ra")]
        public T2RaDefinition T2Ra { get; set; }
    }
}
