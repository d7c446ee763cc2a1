/*
 * Disconnect request body naming the store, user, device and session to end, each as a child
 * element.
 */
using System.Xml.Serialization;

namespace RenbeDor.Models.PayAtTable.Opi
{
    [XmlRoot(ElementName = "DisconnectRequest")]
    public class OpiDisconnectRequest
    {
        public string StoreNo { get; set; }
        public string UserID { get; set; }
        public string DeviceNo { get; set; }
        public string SessionID { get; set; }
    }
}
