/*
 * One id and value pair; a missing id reads as 0, not null.
 */
using Newtonsoft.Json;

namespace RenbeDor.Models.Messages
{
    public class ResultItem
    {
        [JsonProperty(PropertyName = "id")]
        public int Id { get; set; }
        [JsonProperty(PropertyName = "value")]
        public string Value { get; set; }
    }
}
