/*
 * Holds a version, a pay_table number, untyped query entries and result items; each query entry
 * must be converted before its fields are read.
 */
using Newtonsoft.Json;

namespace RenbeDor.Models.Messages
{
    public class Ra2TDefinition
    {
        [JsonProperty(PropertyName = "ver")]
        public string Ver { get; set; }
        [JsonProperty(PropertyName = "pay_table")]
        public int? PayTable { get; set; }
        [JsonProperty(PropertyName = "query")]
        public object[] Query { get; set; }
        [JsonProperty(PropertyName = "results")]
        public ResultItem[] Results { get; set; }
    }
}
