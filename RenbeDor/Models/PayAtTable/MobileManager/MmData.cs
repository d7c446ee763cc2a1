/*
 * Body of an Mm message. Checks and ReceiptLines repeat as Check and ReceiptLine elements directly
 * inside it with no wrapper element, while CustomerReceipt and ControlReceipt appear once each.
 */
using System.Xml.Serialization;

namespace RenbeDor.Models.PayAtTable.MobileManager
{
    public class MmData
    {
        public MmUser User { get; set; }

        [XmlElement("Check")]
        public MmCheck[] Checks { get; set; }

        [XmlElement("CustomerReceipt")]
        public MmReceipt CustomerReceipt { get; set; }

        [XmlElement("ControlReceipt")]
        public MmReceipt ControlReceipt { get; set; }

        [XmlElement("ReceiptLine")]
        public MmReceipt[] ReceiptLines { get; set; }
    }
}
