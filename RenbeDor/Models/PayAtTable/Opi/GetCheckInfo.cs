/*
 * Request and response bodies for fetching check info. The request serializes as
 * GetCheckInfoRequest, with TableNo, CheckNum and SessionID as child elements. In the response,
 * the CheckInfo list repeats directly under GetCheckInfoResponse, one OpiCheckInfo per element.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace RenbeDor.Models.PayAtTable.Opi
{
    [XmlRoot(ElementName = "GetCheckInfoRequest")]
    public class OpiGetCheckInfoRequest
    {
        public string TableNo { get; set; }
        public string CheckNum { get; set; }
        public string SessionID { get; set; }
    }

    [XmlRoot(ElementName = "GetCheckInfoResponse")]
    public class OpiGetCheckInfo
    {
        [XmlElement(ElementName = "RespCode")]
        public string RespCode { get; set; }

        [XmlElement(ElementName = "RespText")]
        public string RespText { get; set; }

        [XmlElement(ElementName = "CheckInfo")]
        public List<OpiCheckInfo> CheckInfo { get; set; }
    }
}
