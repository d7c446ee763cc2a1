/*
 * Receipt layout with the same XML mapping as MmReceipt: repeated ReceiptLine child elements, plus
 * Text and formatting flags as string attributes, with DoubleHeigth and Condenced matched exactly
 * as spelled.
 */
using System.Xml.Serialization;

namespace RenbeDor.Models.PayAtTable
{
    public class ReceiptData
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
