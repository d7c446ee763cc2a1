/*
 * Picks a POS driver; XmlSerializer reads and writes each by member name.
 */
using System.Xml.Serialization;

namespace RenbeDor.Models
{
    public enum PosDriverType
    {
        [XmlEnum("MobileManager")]
        MobileManager,
        [XmlEnum("OpiInterface")]
        OpiInterface,
    }
}
