/*
 * Static helpers read and edit an XmlDocument by XPath, and each one logs a warning and returns a
 * fallback value when the document is null. XmlXpathMatch builds on XmlXpathNodeGet, which turns
 * an invalid expression into null. The value readers use the first matching node's InnerXml, and
 * RemoveNode edits the given document in place.
 */
using System;
using System.Xml;
using ValnoLio.Log;

namespace ValnoLio.Xml
{
    public class XPathUtil
    {
        public static bool XmlXpathMatch(XmlDocument xml, string xpath)
        {
            // A null document or an invalid expression also gives false, because both make the
            // lookup return null.
            if (XmlXpathNodeGet(xml, xpath) != null)
            {
                return true;
            }
            return false;
        }

        public static XmlNode XmlXpathNodeGet(XmlDocument xml, string xpath)
        {
            if (xml == null)
            {
                Logger.Warn("XPathUtil - XmlXpathNodeGet", "xmlDoc = null in XmlXpathNodeGet");
                return null;
            }
            XmlNode resultNode;
            try
            {
                // SelectSingleNode returns only the first match in document order, or null when
                // nothing matches.
                resultNode = xml.SelectSingleNode(xpath);
            }
            catch (System.Xml.XPath.XPathException exc)
            {
                Logger.Warn("XPathUtil - XmlXpathNodeGet", "Illegal xpath: " + xpath + "\n" + exc.Message);
                return null;
            }
            return resultNode;
        }

        public static string XmlXPathNodeValue_String(XmlDocument xml, string xpath)
        {
            if (xml == null)
            {
                Logger.Warn("XPathUtil - XmlXPathNodeValue_String", "xmlDoc = null in XmlXPathNodeValue_String");
                return "";
            }
            string resultStr = xml.SelectSingleNode(xpath).InnerXml;
            // InnerXml keeps any child markup, and only the character reference &#x0; is removed
            // from the text.
            resultStr = resultStr.Replace("&#x0;", "");
            return resultStr;
        }

        public static int XmlXPathNodeValue_Int(XmlDocument xml, string xpath)
        {
            if (xml == null)
            {
                Logger.Warn("XPathUtil - XmlXPathNodeValue_Int", "xmlDoc = null in XmlXPathNodeValue_Int");
                return -1;
            }
            string resultStr = xml.SelectSingleNode(xpath).InnerXml;
            // A return of -1 means either a null document or empty node text. Non-numeric text
            // makes int.Parse throw FormatException.
            if (resultStr == "")
            {
                return -1;
            }
            else
            {
                return int.Parse(resultStr);
            }
        }

        public static XmlDocument RemoveNode(XmlDocument xml, string xPath)
        {
            if (xml == null)
            {
                Logger.Warn("XPathUtil - RemoveNode", "xmlDoc = null in RemoveNode");
                return null;
            }
            try
            {
                XmlNode xmlNode;
                xmlNode = xml.SelectSingleNode(xPath);
                xmlNode.ParentNode.RemoveChild(xmlNode);
            }
            catch (Exception e)
            {
                // The catch takes every exception type, so any failure falls through and returns
                // the unchanged document.
                if (e is System.Xml.XPath.XPathException ||
                    e is System.ArgumentException)
                {
                    return xml;
                }
            }
            return xml;
        }
    }
}
