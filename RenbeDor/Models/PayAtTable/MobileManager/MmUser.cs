/*
 * User element whose values are all attributes. SearchOrder is an MmSearchOrder enum, so its text
 * must match one of that type's XML names; CheckID and CheckIDNbr use their override names.
 */
using System.Xml.Serialization;

namespace RenbeDor.Models.PayAtTable.MobileManager
{
    public class MmUser
    {
        [XmlAttribute]
        public string Login { get; set; }
        [XmlAttribute]
        public string SalesPoint { get; set; }
        [XmlAttribute]
        public MmSearchOrder SearchOrder { get; set; }
        [XmlAttribute]
        public string Table { get; set; }
        [XmlAttribute("CheckID")]
        public string CheckId { get; set; }
        [XmlAttribute("CheckIDNbr")]
        public string CheckIdNbr { get; set; }
    }
}
