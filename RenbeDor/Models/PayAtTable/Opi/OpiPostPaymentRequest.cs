/*
 * Body of a PostPaymentRequest that posts a payment against a check. Every field is a string child
 * element named after its property, amounts and TransDateTime included, so formatting is left to
 * the caller. Null properties are left out of the XML rather than written as empty elements.
 */
using System.Xml.Serialization;

namespace RenbeDor.Models.PayAtTable.Opi
{
    [XmlRoot(ElementName = "PostPaymentRequest")]
    public class OpiPostPaymentRequest
    {
        public string TableNo { get; set; }
        public string CheckNum { get; set; }
        public string TransType { get; set; }
        public string TransAmount { get; set; }
        public string OtherAmount { get; set; }
        public string TransCurrency { get; set; }
        public string IssuerId { get; set; }
        public string PAN { get; set; }
        public string ExpiryDate { get; set; }
        public string AuthCode { get; set; }
        public string TransToken { get; set; }
        public string EntryMode { get; set; }
        public string RRN { get; set; }
        public string TransDateTime { get; set; }
        public string MerchantId { get; set; }
        public string TerminalId { get; set; }
        public string SessionID { get; set; }
    }
}
