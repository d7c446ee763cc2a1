/*
 * Disconnect result; without XmlRoot, the root element name is OpiDisconnectResponse.
 */
using System.Xml.Serialization;

namespace RenbeDor.Models.PayAtTable.Opi
{
    public class OpiDisconnectResponse
    {
        public string RespCode { get; set; }
        public string RespText { get; set; }
    }
}
