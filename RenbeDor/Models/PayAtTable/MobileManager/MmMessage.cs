/*
 * Root Message element: ID, Direction and Sender are attributes, while Status, Info and Data are
 * child elements named after their properties.
 */
using System.Xml.Serialization;

namespace RenbeDor.Models.PayAtTable.MobileManager
{
    [XmlRoot("Message")]
    public class MmMessage
    {
        [XmlAttribute("ID")]
        public MmMessageId Id { get; set; }
        [XmlAttribute]
        public MmDirection Direction { get; set; }
        [XmlAttribute]
        public string Sender { get; set; }
        public MmStatus Status { get; set; }
        public MmInfo Info { get; set; }
        public MmData Data { get; set; }
    }
}
