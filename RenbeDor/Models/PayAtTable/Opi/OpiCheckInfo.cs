/*
 * One check entry with text fields. XmlType and XmlRoot both name it CheckInfo, so it reads the
 * same nested in a list or standalone.
 */
using System.Xml.Serialization;

namespace RenbeDor.Models.PayAtTable.Opi
{
    [XmlType("CheckInfo")]
    [XmlRoot(ElementName = "CheckInfo")]
    public class OpiCheckInfo
    {
        public string CheckNum { get; set; }
        public string PaymentDue { get; set; }
        public string PrintData { get; set; }
        public string CheckEmp { get; set; }
        public string OtherInfo { get; set; }
    }
}
