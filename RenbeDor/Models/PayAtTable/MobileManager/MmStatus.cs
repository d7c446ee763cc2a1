/*
 * Status element; Result is an int attribute, so non-numeric text fails deserialization.
 */
using System.Xml.Serialization;

namespace RenbeDor.Models.PayAtTable.MobileManager
{
    public class MmStatus
    {
        [XmlAttribute] public string Status { get; set; }
        [XmlAttribute] public string Text { get; set; }
        [XmlAttribute] public int Result { get; set; }
    }
}
