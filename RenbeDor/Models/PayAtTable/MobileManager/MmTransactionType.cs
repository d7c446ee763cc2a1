/*
 * The XML text is one below the value: Purchase (1) is written as 0 and Return (2) as 1.
 */
using System.Xml.Serialization;

namespace RenbeDor.Models.PayAtTable.MobileManager
{
    public enum MmTransactionType
    {
        [XmlEnum("")]
        Empty = 0,
        [XmlEnum("0")]
        Purchase = 1,
        [XmlEnum("1")]
        Return = 2,
    }
}
