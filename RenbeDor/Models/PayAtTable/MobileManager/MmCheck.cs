/*
 * XML shape of a single check in which every value is an attribute of the Check element, not a
 * child element. Attribute names come from the overrides where they are given (ChkID, IssuerID,
 * BAN, BANExpiryDate, UsageID, PAN, ArchiveID) and from the property name otherwise. Amounts such
 * as Amount, Tip, Total and AmountDue are strings, so they carry whatever text the peer sends and
 * are not checked on load.
 */
using System.Xml.Serialization;

namespace RenbeDor.Models.PayAtTable.MobileManager
{
    public class MmCheck
    {
        [XmlAttribute("ChkID")]
        public string ChkId { get; set; }
        [XmlAttribute] public string ReceiptNro { get; set; }
        [XmlAttribute] public string Amount { get; set; }
        /// <summary>
        /// An enum attribute: its text must match one of MmTransactionType's XML names, or
        /// deserialization throws.
        /// </summary>
        [XmlAttribute] public MmTransactionType TransactionType { get; set; }
        [XmlAttribute] public string Text { get; set; }
        [XmlAttribute] public string InfoText { get; set; }
        [XmlAttribute] public string CurrencyCode { get; set; }
        [XmlAttribute("IssuerID")]
        public string IssuerId { get; set; }
        [XmlAttribute("BAN")]
        public string Ban { get; set; }
        [XmlAttribute("BANExpiryDate")]
        public string BANExpiryDate { get; set; }
        [XmlAttribute] public string Action { get; set; }
        [XmlAttribute] public string UsageName { get; set; }
        [XmlAttribute("UsageID")]
        public string UsageId { get; set; }
        [XmlAttribute] public string AdditionalInfo { get; set; }
        [XmlAttribute] public string ExpiryDate { get; set; }
        [XmlAttribute] public string OriginalAmount { get; set; }
        [XmlAttribute] public string NewAmount { get; set; }
        [XmlAttribute] public string DenyBonus { get; set; }
        [XmlAttribute("PAN")]
        public string Pan { get; set; }
        [XmlAttribute] public string Tip { get; set; }
        [XmlAttribute] public string Surcharge { get; set; }
        [XmlAttribute] public string Total { get; set; }
        [XmlAttribute("ArchiveID")]
        public string ArchiveId { get; set; }
        [XmlAttribute] public string FinancialStatus { get; set; }
        /// <summary>
        /// UnLock and FreeSale are bools, so only true, false, 1 or 0 load, and an absent attribute
        /// leaves false.
        /// </summary>
        [XmlAttribute] public bool UnLock { get; set; }
        [XmlAttribute] public bool FreeSale { get; set; }
        [XmlAttribute] public string Discount { get; set; }
        [XmlAttribute] public string AmountDue { get; set; }
        [XmlAttribute] public string LoyaltyAmount { get; set; }
        [XmlAttribute] public string Closed { get; set; }
        [XmlAttribute] public string TransactionNbr { get; set; }
        [XmlAttribute] public string StoreBoxAuthToken { get; set; }

    }
}
