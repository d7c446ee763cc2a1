/*
 * Loyalty block of a card-info message; its JSON keys follow these property names.
 */
namespace RenbeDor.Models.Messages
{
    public class Loyaltyinfo
    {
        public string ver { get; set; }
        public string mid { get; set; }
        public string mtype { get; set; }
        public string issid { get; set; }
    }
}
