/*
 * JSON shape of a card-information message, read and written with Newtonsoft.Json. The payload
 * sits under the "cardinfo" key as CardInfoMessageDefinition, whose JsonProperty names fix the
 * wire keys while the C# names vary in case. Its two loyalty blocks share the Loyaltyinfo type.
 */
using Newtonsoft.Json;

namespace RenbeDor.Models.Messages
{
    public class CardInfoMessageDefinition
    {
        [JsonProperty(PropertyName = "ver")]
        public string Ver { get; set; }

        [JsonProperty(PropertyName = "pan")]
        public string pan { get; set; }

        [JsonProperty(PropertyName = "issid")]
        public string issid { get; set; }

        [JsonProperty(PropertyName = "alltags")]
        public string alltags { get; set; }

        [JsonProperty(PropertyName = "track2")]
        public string track2 { get; set; }

        [JsonProperty(PropertyName = "Loyaltyinfo")]
        public Loyaltyinfo loyaltyinfo { get; set; }

        [JsonProperty(PropertyName = "Loyaltyinfo2")]
        public Loyaltyinfo loyaltyinfo2 { get; set; }
    }

    public class CardInfoMsg
    {
        [JsonProperty(PropertyName = "cardinfo")]
        public CardInfoMessageDefinition CI { get; set; }
        /// <summary>
        /// Has no JsonProperty, so its key is the property name "o"; ver and merch likewise use
        /// their own names.
        /// </summary>
        public O o { get; set; }
    }

    public class O
    {
        public string ver { get; set; }
        public int merch { get; set; }
    }
}
