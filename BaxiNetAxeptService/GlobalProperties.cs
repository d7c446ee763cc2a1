/*
 * Loads a response-code table once from an XML file beside the executing assembly and translates
 * incoming response codes and texts through it. The static constructor fills the shared
 * opiMessages field before the class is first used, and GetResponseCodeMapping reads that field.
 * The three XML classes describe the file's shape: a Messages root holding OpiResponse and Message
 * entries.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Serialization;

namespace BaxiNetAxeptService
{
    public static class GlobalProperties
    {
        public static OpiMessages opiMessages;
        public static string regionId = "en";
        /// <summary>
        /// If the file is missing or malformed, the exception surfaces as a
        /// TypeInitializationException on first use of the class.
        /// </summary>
        static GlobalProperties()
        {
            opiMessages = GetResponseCodeDetails();
        }

        private static OpiMessages GetResponseCodeDetails()
        {
            XmlSerializer serializer = new XmlSerializer(typeof(OpiMessages));
            // The file must be named OpiResponseCode.xml and sit in the same folder as the
            // assembly.
            string xmlResponseCodePath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + @"\OpiResponseCode.xml";

            using (StreamReader reader = new StreamReader(xmlResponseCodePath))
            {
                var responseCode = (OpiMessages)serializer.Deserialize(reader);
                reader.Close();
                 return responseCode;
            }
            
        }

        public static Tuple<string, string> GetResponseCodeMapping(string respCode, string respText)
        {
            // SingleOrDefault returns null when no entry matches, and throws if two entries share
            // the same code.
            var matchedMapping = opiMessages.Message.SingleOrDefault(r => r.Netaxept_Resp_code == respCode);
            // An unmatched code passes through unchanged.
            string transResponseCode = (matchedMapping != null) ? matchedMapping.Opi_Resp_Code : respCode;
            string transResponseMsg = string.Empty;
            // For code "30", text "abc" is kept as is, while blank text is replaced by the mapped
            // Opi_Value.
            if (respCode == "30")
            {
                transResponseMsg = (string.IsNullOrWhiteSpace(respText) && matchedMapping != null) ? matchedMapping.Opi_Value : respText;
            }
            else
            {
                // For every other code, a match replaces the incoming text.
                transResponseMsg = (matchedMapping != null) ? matchedMapping.Opi_Value : respText;
            }
            return Tuple.Create(transResponseCode, transResponseMsg);
        }
    }


    [XmlRoot(ElementName = "OpiResponse")]
    public class Language
    {
        [XmlAttribute(AttributeName = "Id")]
        public string Id { get; set; }
        [XmlAttribute(AttributeName = "Count")]
        public string Count { get; set; }
    }

    [XmlRoot(ElementName = "Message")]
    public class Message
    {
        [XmlAttribute(AttributeName = "Netaxept_Resp_code")]
        public string Netaxept_Resp_code { get; set; }
        [XmlAttribute(AttributeName = "Opi_Resp_Code")]
        public string Opi_Resp_Code { get; set; }
        [XmlAttribute(AttributeName = "Language")]
        public string Language { get; set; }
        [XmlAttribute(AttributeName = "Netaxept_Value")]
        public string Netaxept_Value { get; set; }
        [XmlAttribute(AttributeName = "Opi_Value")]
        public string Opi_Value { get; set; }
    }

    [XmlRoot(ElementName = "Messages")]
    public class OpiMessages
    {
        /// <summary>
        /// OpiResponse elements fill this list, so the list name differs from the element name.
        /// </summary>
        [XmlElement(ElementName = "OpiResponse")]
        public List<Language> Language { get; set; }
        [XmlElement(ElementName = "Message")]
        public List<Message> Message { get; set; }
        [XmlAttribute(AttributeName = "TimeStamp")]
        public string TimeStamp { get; set; }
        [XmlAttribute(AttributeName = "ApplicationVersion")]
        public string ApplicationVersion { get; set; }
    }
}
