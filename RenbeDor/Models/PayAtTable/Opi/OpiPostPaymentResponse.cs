/*
 * Result of a payment post: code and text, plus the remaining amount due and print data as
 * strings.
 */
using System.Xml.Serialization;

namespace RenbeDor.Models.PayAtTable.Opi
{
    [XmlRoot(ElementName = "PostPaymentResponse")]
    public class OpiPostPaymentResponse
    {
        public string RespCode { get; set; }
        public string RespText { get; set; }
        public string PaymentDue { get; set; }
        public string PrintData { get; set; }
    }
}
