/*
 * Collects the values for posting a payment against a table's check: table, check and terminal
 * ids, amount, card and authorization details, session id, and receipt text. It holds every
 * OpiPostPaymentRequest field, though some casing differs (Rrn, Pan, SessionId), and login,
 * customerReceipt and controlReceipt have no counterpart there.
 */
namespace RenbeDor.Models.PayAtTable
{
    public class PaymentRequest
    {
        public string login { get; set; }
        public string TableNo { get; set; }
        public string TerminalId { get; set; }
        public string CheckNum { get; set; }
        public string TransAmount { get; set; }
        public string customerReceipt { get; set; }
        public string controlReceipt { get; set; } = null;

        public string TransType { get; set; }
        public string OtherAmount { get; set; }
        public string TransCurrency { get; set; }
        public string Rrn { get; set; }
        public string TransToken { get; set; }
        public string IssuerId { get; set; }
        public string Pan { get; set; }
        public string ExpiryDate { get; set; }
        public string AuthCode { get; set; }
        public string EntryMode { get; set; }
        public string TransDateTime { get; set; }
        public string MerchantId { get; set; }
        public string SessionId { get; set; }
    }
}
