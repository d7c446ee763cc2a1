/*
 * Request or response for XmlSerializer; Empty, value 0, is written as an empty string.
 */
using System.Xml.Serialization;

namespace RenbeDor.Models.PayAtTable.MobileManager
{
    public enum MmDirection
    {
        [XmlEnum("")]
        Empty = 0,
        [XmlEnum("Request")]
        Request = 1,
        [XmlEnum("Response")]
        Response = 2,
    }
}
