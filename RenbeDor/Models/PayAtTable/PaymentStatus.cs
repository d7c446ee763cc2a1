/*
 * Outcome of a payment post: a success flag, integer amount due, response code and text, and print
 * data.
 */
namespace RenbeDor.Models.PayAtTable
{
    public class PaymentStatus
    {
        public bool Success { get; set; } = false;
        public int AmountDue { get; set; } = 0;
        public string RespCode { get; set; }
        public string RespText { get; set; }
        public string PrintData { get; set; }
    }
}
