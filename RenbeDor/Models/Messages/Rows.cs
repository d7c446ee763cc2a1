/*
 * Holds one row read from JSON by Newtonsoft, with each property bound to the key in its
 * attribute. Every field is a string, even width and the double-size flags, so callers parse any
 * numbers or flags themselves.
 */
using Newtonsoft.Json;

namespace RenbeDor.Models.Messages
{
    public class Rows
    {
        [JsonProperty(PropertyName = "type")]
        public string Type { get; set; }
        [JsonProperty(PropertyName = "data")]
        public string data { get; set; }
        [JsonProperty(PropertyName = "align")]
        public string Align { get; set; }
        [JsonProperty(PropertyName = "blank")]
        public string Blank { get; set; }
        [JsonProperty(PropertyName = "font")]
        public string Font { get; set; }
        [JsonProperty(PropertyName = "w")]
        public string Width { get; set; }
        [JsonProperty(PropertyName = "symbol")]
        public string Symbol { get; set; }
        [JsonProperty(PropertyName = "DoubleWidth")]
        public string DoubleWidth { get; set; }
        /// <summary>
        /// Bound to the key DoubleHeigth exactly as spelled, so renaming that key changes what is
        /// read.
        /// </summary>
        [JsonProperty(PropertyName = "DoubleHeigth")]
        public string DoubleHeigth { get; set; }
    }
}
