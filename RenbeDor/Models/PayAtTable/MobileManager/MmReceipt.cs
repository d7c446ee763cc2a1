/*
 * Receipt block whose lines repeat as ReceiptLine child elements, with the formatting flags as
 * string attributes. The attribute names DoubleHeigth and Condenced are matched exactly as
 * written, since XmlSerializer compares names literally.
 */
using System.Xml.Serialization;

namespace RenbeDor.Models.PayAtTable.MobileManager
{
    public class MmReceipt
    {
        [XmlElement("ReceiptLine")]
        public string[] ReceiptLine { get; set; }

        [XmlAttribute("Text")]
        public string Text { get; set; }

        [XmlAttribute(AttributeName = "DoubleWidth")]
        public string DoubleWidth { get; set; }

        [XmlAttribute(AttributeName = "DoubleHeigth")]
        public string DoubleHeigth { get; set; }

        [XmlAttribute(AttributeName = "Bold")]
        public string Bold { get; set; }

        [XmlAttribute(AttributeName = "Condenced")]
        public string Condenced { get; set; }
    }
}
