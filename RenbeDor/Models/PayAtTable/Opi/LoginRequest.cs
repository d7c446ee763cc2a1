/*
 * Login exchange bodies: the request sends store, user and device numbers as child elements, and
 * the response returns a code, text and session id.
 */
using System.Xml.Serialization;

namespace RenbeDor.Models.PayAtTable.Opi
{
    [XmlRoot("LoginRequest")]
    public class OpiLoginRequest
    {
        public string StoreNo { get; set; }
        public string UserID { get; set; }
        public string DeviceNo { get; set; }
    }

    [XmlRoot("LoginResponse")]
    public class OpiLoginResponse
    {
        public string RespCode { get; set; }
        public string RespText { get; set; }
        public string SessionID { get; set; }
    }
}
