/*
 * Info element of an MmMessage; terminal, login, sales point and sequence reference are all string
 * attributes.
 */
using System.Xml.Serialization;

namespace RenbeDor.Models.PayAtTable.MobileManager
{
    public class MmInfo
    {
        [XmlAttribute]
        public string Terminal { get; set; }
        [XmlAttribute]
        public string Login { get; set; }
        [XmlAttribute]
        public string SalesPoint { get; set; }
        [XmlAttribute]
        public string SequenceRef { get; set; }
    }
}
