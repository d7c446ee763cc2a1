/*
 * Search order for XmlSerializer: TableNumber 1, CheckName 2 and CheckNumber 3 are written by
 * name, and Empty as an empty string.
 */
using System.Xml.Serialization;

namespace RenbeDor.Models.PayAtTable.MobileManager
{
    public enum MmSearchOrder
    {
        [XmlEnum(Name = "")]
        Empty = 0,
        [XmlEnum(Name = "TableNumber")]
        TableNumber = 1,
        [XmlEnum(Name = "CheckName")]
        CheckName = 2,
        [XmlEnum(Name = "CheckNumber")]
        CheckNumber = 3,
    }
}
