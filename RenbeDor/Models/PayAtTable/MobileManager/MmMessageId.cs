/*
 * Message kinds for XmlSerializer, each written as its member name and Empty as an empty string.
 * Values run from Empty 0 to Loyalty 9, and XML text matching none of these names fails
 * deserialization.
 */
using System.Xml.Serialization;

namespace RenbeDor.Models.PayAtTable.MobileManager
{
    public enum MmMessageId
    {
        [XmlEnum("")]
        Empty = 0,
        [XmlEnum("Checks")]
        Checks = 1,
        [XmlEnum("Lock")]
        Lock = 2,
        [XmlEnum("UnLock")]
        UnLock = 3,
        [XmlEnum("Bonus")]
        Bonus = 4,
        [XmlEnum("ChangeAmount")]
        ChangeAmount = 5,
        [XmlEnum("Pay")]
        Pay = 6,
        [XmlEnum("Receipt")]
        Receipt = 7,
        [XmlEnum("PreReceipt")]
        PreReceipt = 8,
        [XmlEnum("Loyalty")]
        Loyalty = 9
    }
}
