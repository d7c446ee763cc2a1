/*
 * Working record of one check during pay-at-table handling: identifiers, amount due as text, table
 * and sales point, and print data. Its three flags track payment, loyalty payment and loyalty card
 * reading, and all start false. LocalMode keeps the terminal result fields, and loyaltyInfo keeps
 * the card data.
 */
using RenbeDor.Models.Messages;

namespace RenbeDor.Models.PayAtTable
{
    public class CheckInfo
    {
        public string Id { get; set; }
        public string ReceiptNo { get; set; }
        public int SequnceNbr { get; set; }
        public string PaymentDue { get; set; }
        public int TableNo { get; set; }
        public string SalesPoint { get; set; }
        public string CurrencyCode { get; set; }
        public string Text { get; set; }
        public string PrintData { get; set; }
        public string TransactionType { get; set; }
        public bool isPaymentCompleted { get; set; } = false;
        public bool isLoyaltyPaymentCompleted { get; set; } = false;
        public bool isLoyaltyCardRead { get; set; } = false;
        public LocalMode LocalMode { get; set; }
        public LoyatyCardData loyaltyInfo { get; set; }
    }
}
