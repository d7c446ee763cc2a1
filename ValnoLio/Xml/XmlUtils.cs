using System;
using System.IO;
using System.Xml;

namespace ValnoLio.Xml
{
    /// <summary>
    /// Reads and writes node values by XPath; element and attribute paths alike.
    /// </summary>
    public static class XmlUtils
    {
        /// <summary>
        /// The text of the node, or null when no node matches.
        /// </summary>
        public static string GetNodeValue(XmlDocument xml, string xpath)
        {
            XmlNode node = xml?.SelectSingleNode(xpath);
            return node?.InnerText;
        }

        /// <summary>
        /// Sets the text of the node; does nothing when no node matches.
        /// </summary>
        public static void SetNodeValue(XmlDocument xml, string xpath, string value)
        {
            XmlNode node = xml?.SelectSingleNode(xpath);
            if (node != null)
            {
                node.InnerText = value ?? string.Empty;
            }
        }

        public static void SetNodeAttribute(XmlDocument xml, string xpath, string attribute, string value)
        {
            if (xml?.SelectSingleNode(xpath) is XmlElement element)
            {
                element.SetAttribute(attribute, value ?? string.Empty);
            }
        }

        public static XmlDocument XmlFromString(string text)
        {
            var xml = new XmlDocument();
            xml.LoadXml(text);
            return xml;
        }

        public static string StringFromXml(XmlDocument xml)
        {
            return xml?.OuterXml;
        }

        /// <summary>
        /// The text indented for the log; text that is not XML comes back unchanged.
        /// </summary>
        public static string PrettyXml(string text)
        {
            try
            {
                var xml = XmlFromString(text);
                var writer = new StringWriter();
                using (var xmlWriter = new XmlTextWriter(writer) { Formatting = Formatting.Indented })
                {
                    xml.WriteTo(xmlWriter);
                }
                return writer.ToString();
            }
            catch (Exception)
            {
                return text;
            }
        }
    }
}
