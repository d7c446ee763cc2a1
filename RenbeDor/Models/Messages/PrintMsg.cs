/*
 * JSON shape of a print message under the "printmsg" key. Rows is an object array, so its items
 * load as untyped values that the reader must inspect; PrintRows maps a separate key of type Rows.
 */
using Newtonsoft.Json;

namespace RenbeDor.Models.Messages
{
    public class PrintMessageDefinition
    {
        [JsonProperty(PropertyName = "ver")]
        public string Ver { get; set; }
        [JsonProperty(PropertyName = "rows")]
        public object[] Rows { get; set; }
        [JsonProperty(PropertyName = "PrintRows")]
        public Rows PrintRows { get; set; }
    }

    public class PrintMsg
    {
        [JsonProperty(PropertyName = "printmsg")]
        public PrintMessageDefinition PM { get; set; }
    }

    public class PrintRowsDefinition
    {
        public object[] Rows { get; set; }
    }
}
