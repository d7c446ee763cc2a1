/*
 * Serializes objects to and from XML and JSON, and builds the NetsRequest XML messages sent to the
 * terminal. Each builder loads a fixed template, writes the header TerminalID and ECRID
 * attributes, then fills body elements found by XPath. A node the XPath does not find is skipped
 * instead of failing. Values are set through InnerText, so XML special characters are escaped.
 * GenerateSendJson returns the XmlDocument itself, while the other builders return its InnerXml
 * string.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using ValnoLio.Miscellaneous;
using Newtonsoft.Json;

namespace RenbeDor.Common
{
    internal static class Util
    {
        /// <summary>
        /// Single-byte separator that parseTLDData substitutes for the text token " US".
        /// </summary>
        internal static byte[] US = new byte[] { 0x1F };

        /// <summary>
        /// Single-byte separator that parseTLDData substitutes for the text token " RS".
        /// </summary>
        internal static byte[] RS = new byte[] { 0x1E };


        /// <summary>
        /// XmlSerializer throws InvalidOperationException when the text does not match T's XML
        /// shape.
        /// </summary>
        internal static T DeserializeXml<T>(string xml) where T : class
        {
            var xmlSerializer = new XmlSerializer(typeof(T));
            using (var reader = new StringReader(xml))
            {
                return (T) xmlSerializer.Deserialize(reader);
            }
        }

        /// <summary>
        /// Output is compact, on one line, and properties whose value is null are left out instead
        /// of written as null.
        /// </summary>
        internal static string SerializeToJson(object obj)
        {
            return JsonConvert.SerializeObject(obj, Newtonsoft.Json.Formatting.None, new JsonSerializerSettings() {NullValueHandling = NullValueHandling.Ignore});
        }

        /// <summary>
        /// Because StringWriter reports UTF-16, the XML declaration this writes names utf-16. Use
        /// the encoding overload when another encoding must be declared.
        /// </summary>
        internal static string SerializeToXml(object obj)
        {
            var xmlSerializer = new XmlSerializer(obj.GetType());
            using (var stringWriter = new StringWriter())
            {
                xmlSerializer.Serialize(stringWriter, obj);
                return stringWriter.ToString();
            }
        }

        /// <summary>
        /// The declaration names the given encoding, and the output is indented, unlike the
        /// StringWriter overload.
        /// </summary>
        internal static string SerializeToXml(object obj, Encoding encoding)
        {
            var xmlSerializer = new XmlSerializer(obj.GetType());
            using (var memoryStream = new MemoryStream())
            {
                using (var xmlTextWriter = new XmlTextWriter(memoryStream, encoding))
                {
                    xmlTextWriter.Formatting = System.Xml.Formatting.Indented;
                    xmlSerializer.Serialize(xmlTextWriter, obj);
                }

                // ToArray is read after the writer is disposed, so all buffered output has been
                // flushed into the stream. A byte order mark the encoding writes is not text and is
                // left out.
                return encoding.GetString(memoryStream.ToArray()).TrimStart('\uFEFF');
            }
        }

        internal static T DeserializeJson<T>(string json)
        {
            return JsonConvert.DeserializeObject<T>(json);
           
        }
        /// <summary>
        /// The ECRID comes from the shared OnePayAtTable instance, not from a parameter as in the
        /// other builders. The JSON is stored as escaped text inside Data, not as child elements.
        /// </summary>
        internal static XmlDocument GenerateSendJson(string terminalId, object obj)
        {
            var doc = new XmlDocument();
            doc.LoadXml(@"<?xml version=""1.0"" encoding=""UTF-8"" ?><NetsRequest><MessageHeader ECRID="""" TerminalID="""" VersionNumber=""1"" /><Dfs13SendJson><Data /></Dfs13SendJson></NetsRequest>");
            var node = doc.SelectSingleNode("NetsRequest/MessageHeader/@TerminalID");
            if (node != null)
            {
                node.InnerText = terminalId;
            }

            var ecrIdNode = doc.SelectSingleNode("NetsRequest/MessageHeader/@ECRID");
            if (ecrIdNode != null)
            {
                ecrIdNode.InnerText = OnePayAtTable.Instance.EcrId;
            }

            var dataNode = doc.SelectSingleNode("NetsRequest/Dfs13SendJson/Data");
            if (dataNode != null)
            {
                dataNode.InnerText = Util.SerializeToJson(obj);
            }

            return doc;
        }


        /// <summary>
        /// Extension on JsonResponse: it deserializes only the response's Data string, so callers
        /// name the model type they expect there.
        /// </summary>
        internal static T GetJsonObject<T>(this RenbeDor.Models.JsonResponse response)
        {
            return DeserializeJson<T>(response.Data);
        }

        /// <summary>
        /// The template defaults are TransactionType 48, Amount2 and Amount3 of 0, and a fixed
        /// OperId. TransactionType is always overwritten from the argument, and Amount1 gets the
        /// amount text exactly as passed, with no formatting.
        /// </summary>
        internal static string GenerateCardPayment(string terminalId, string ecrId, string amount, string transactionType)
        {
            var doc = new XmlDocument();
            doc.LoadXml(@"<?xml version=""1.0"" encoding=""UTF-8""?> 
        <NetsRequest>
          <MessageHeader ECRID="""" TerminalID="""" VersionNumber=""1"" /> 
          <Dfs13TransferAmount>
            <TransactionType>48</TransactionType> 
            <OperId>4321</OperId> 
            <Amount1 /> 
            <Amount2>0</Amount2> 
            <Amount3>0</Amount3> 
            <Type2>48</Type2> 
            <Type3>48</Type3> 
            <HostData />
            <ArticleNumber /> 
            <PCC /> 
            <AuthorisationCode /> 
            <OptionalData />
          </Dfs13TransferAmount>
        </NetsRequest>");
            // SetNodeValue does the same null-checked lookup that the header fields below spell
            // out inline.
            SetNodeValue(doc, "NetsRequest/Dfs13TransferAmount/TransactionType", transactionType);
            var node = doc.SelectSingleNode("NetsRequest/MessageHeader/@TerminalID");
            if (node != null)
            {
                node.InnerText = terminalId;
            }

            var ecrIdNode = doc.SelectSingleNode("NetsRequest/MessageHeader/@ECRID");
            if (ecrIdNode != null)
            {
                ecrIdNode.InnerText = ecrId;
            }

            var amountNode = doc.SelectSingleNode("NetsRequest/Dfs13TransferAmount/Amount1");
            if (amountNode != null)
            {
                amountNode.InnerText = amount;
            }

            return doc.InnerXml;
        }

        /// <summary>
        /// Same request as the four-argument overload, with optionalData also written into
        /// OptionalData; HostData, ArticleNumber, PCC and AuthorisationCode stay empty.
        /// </summary>
        internal static string GenerateCardPayment(string terminalId, string ecrId, string amount, string transactionType, string optionalData)
        {
            var doc = new XmlDocument();
            doc.LoadXml(
                @"<?xml version=""1.0"" encoding=""UTF-8""?> 
        <NetsRequest>
          <MessageHeader ECRID="""" TerminalID="""" VersionNumber=""1"" /> 
          <Dfs13TransferAmount>
            <TransactionType>48</TransactionType> 
            <OperId>4321</OperId> 
            <Amount1 /> 
            <Amount2>0</Amount2> 
            <Amount3>0</Amount3> 
            <Type2>48</Type2> 
            <Type3>48</Type3> 
            <HostData />
            <ArticleNumber /> 
            <PCC /> 
            <AuthorisationCode /> 
            <OptionalData />
          </Dfs13TransferAmount>
        </NetsRequest>");
            SetNodeValue(doc, "NetsRequest/Dfs13TransferAmount/TransactionType", transactionType);
            var node = doc.SelectSingleNode("NetsRequest/MessageHeader/@TerminalID");
            if (node != null)
            {
                node.InnerText = terminalId;
            }

            var ecrIdNode = doc.SelectSingleNode("NetsRequest/MessageHeader/@ECRID");
            if (ecrIdNode != null)
            {
                ecrIdNode.InnerText = ecrId;
            }

            var amountNode = doc.SelectSingleNode("NetsRequest/Dfs13TransferAmount/Amount1");
            if (amountNode != null)
            {
                amountNode.InnerText = amount;
            }

            var optionalDataNode = doc.SelectSingleNode("NetsRequest/Dfs13TransferAmount/OptionalData");
            if (optionalDataNode != null)
            {
                optionalDataNode.InnerText = optionalData;
            }

            return doc.InnerXml;
        }


        /// <summary>
        /// Unlike the payment templates, this header has an empty VersionNumber. The card details
        /// go into Track2, while Track3 is left empty.
        /// </summary>
        internal static string TransferCardData(string terminalId, string ecrId, string cardDetails, string transactionType)
        {
            var doc = new XmlDocument();
            doc.LoadXml(
                @"<?xml version=""1.0"" encoding=""UTF-8""?> 
<NetsRequest>
  <MessageHeader ECRID="""" TerminalID="""" VersionNumber=""""/> 
  <Dfs13TransferCardData>
    <Track2/>
    <Track3/>
    <Origin/>
  </Dfs13TransferCardData>
</NetsRequest>");
            var node = doc.SelectSingleNode("NetsRequest/MessageHeader/@TerminalID");
            if (node != null)
            {
                node.InnerText = terminalId;
            }

            var ecrIdNode = doc.SelectSingleNode("NetsRequest/MessageHeader/@ECRID");
            if (ecrIdNode != null)
            {
                ecrIdNode.InnerText = ecrId;
            }

            var cardDetailsNode = doc.SelectSingleNode("NetsRequest/Dfs13TransferCardData/Track2");
            if (cardDetailsNode != null)
            {
                cardDetailsNode.InnerText = cardDetails;
            }

            // The transactionType argument is written into the Origin element, since this request
            // has no transaction type field.
            var transactionTypeNode = doc.SelectSingleNode("NetsRequest/Dfs13TransferCardData/Origin");
            if (transactionTypeNode != null)
            {
                transactionTypeNode.InnerText = transactionType;
            }
           
            return doc.InnerXml;
        }

        /// <summary>
        /// The order matters: the " US" and " RS" tokens are replaced before other spaces are
        /// removed, which would otherwise turn them into plain "US" and "RS". For example, "12 US34
        /// RS" becomes 12, the US byte, 34, the RS byte, and that result is handed to
        /// Misc.SeparatorsToString.
        /// </summary>
        static string parseTLDData(string data)
        {
            var usControlNonPrintable = Encoding.UTF8.GetString(US);
            var rsControlNonPrintable = Encoding.UTF8.GetString(RS);

            return Misc.SeparatorsToString(data.Replace(@" US", usControlNonPrintable).Replace(@" RS", rsControlNonPrintable).Replace(" ", ""));
        }

        /// <summary>
        /// Builds a Dfs13SendTld request whose Data is the TLD text after separator conversion;
        /// VersionNumber stays empty in this template.
        /// </summary>
        public static string SendTld(string data,string tldType, string ecrId, string TerminalID)
        {
            var doc = new XmlDocument();
            doc.LoadXml(
                @"<?xml version=""1.0"" encoding=""UTF-8""?> 
        <NetsRequest>
          <MessageHeader ECRID="""" TerminalID="""" VersionNumber=""""/> 
          <Dfs13SendTld>
             <TldType/>
             <Data/>
          </Dfs13SendTld>
        </NetsRequest>");
            var node = doc.SelectSingleNode("NetsRequest/MessageHeader/@TerminalID");
            if (node != null)
            {
                node.InnerText = TerminalID;
            }

            var ecrIdNode = doc.SelectSingleNode("NetsRequest/MessageHeader/@ECRID");
            if (ecrIdNode != null)
            {
                ecrIdNode.InnerText = ecrId;
            }

            var tldNode = doc.SelectSingleNode("NetsRequest/Dfs13SendTld/TldType");
            if (tldNode != null)
            {
                tldNode.InnerText = tldType;
            }

            var dataNode = doc.SelectSingleNode("NetsRequest/Dfs13SendTld/Data");

            if (dataNode != null)
            {
                dataNode.InnerText = parseTLDData(data);
            }
            return doc.InnerXml;
        }

        /// <summary>
        /// OperId is always the fixed "0000", admCode is written as its decimal text, and
        /// OptionalData stays empty.
        /// </summary>
        internal static string GenerateAdminCommand(string terminalId, string ecrId,int admCode)
        {
            var doc = new XmlDocument();
            doc.LoadXml(
                @"<?xml version=""1.0"" encoding=""UTF-8""?> 
        <NetsRequest>
          <MessageHeader ECRID="""" TerminalID="""" VersionNumber=""1""/> 
          <Dfs13Administration>
            <OperId/>
            <AdmCode/>
            <OptionalData/>
          </Dfs13Administration>
        </NetsRequest>");

            var node = doc.SelectSingleNode("NetsRequest/MessageHeader/@TerminalID");
            if (node != null)
            {
                node.InnerText = terminalId;
            }

            var ecrIdNode = doc.SelectSingleNode("NetsRequest/MessageHeader/@ECRID");
            if (ecrIdNode != null)
            {
                ecrIdNode.InnerText = ecrId;
            }

            var operIdNode = doc.SelectSingleNode("NetsRequest/Dfs13Administration/OperId");
            if (operIdNode != null)
            {
                operIdNode.InnerText = "0000";
            }

            var admCodeNode = doc.SelectSingleNode("NetsRequest/Dfs13Administration/AdmCode");
            if (admCodeNode != null)
            {
                admCodeNode.InnerText = Convert.ToString(admCode);
            }

            return doc.InnerXml;
        }

        /// <summary>
        /// LoadXml throws XmlException on malformed input, and the exception is not caught here.
        /// </summary>
        internal static XmlDocument ParseXmlDocument(string xml)
        {
            var doc = new XmlDocument();
            doc.LoadXml(xml);
            return doc;
        }

        /// <summary>
        /// The return type is object, but the value is the InnerXml string. Each feature becomes
        /// one Option element, in array order; an empty array leaves Options empty, and a null
        /// array throws in the foreach.
        /// </summary>
        internal static object GenerateInitCommand(string terminalId, string ecrId, string title, string[] enabledFeatures)
        {
            var doc = new XmlDocument();
            doc.LoadXml(
                @"<?xml version=""1.0"" encoding=""UTF-8""?> 
        <NetsRequest>
          <MessageHeader ECRID="""" TerminalID="""" VersionNumber=""1""/> 
          <InitPayAtTable>
            <Title/>
            <Options/>
          </InitPayAtTable>
        </NetsRequest>");

            var node = doc.SelectSingleNode("NetsRequest/MessageHeader/@TerminalID");
            if (node != null)
            {
                node.InnerText = terminalId;
            }

            var ecrIdNode = doc.SelectSingleNode("NetsRequest/MessageHeader/@ECRID");
            if (ecrIdNode != null)
            {
                ecrIdNode.InnerText = ecrId;
            }

            var titleNode = doc.SelectSingleNode("NetsRequest/InitPayAtTable/Title");
            if (titleNode != null)
            {
                titleNode.InnerText = title;
            }

            var optionsNode = doc.SelectSingleNode("NetsRequest/InitPayAtTable/Options");
            if (optionsNode != null)
            {
                foreach (var f in enabledFeatures)
                {
                    var opt = doc.CreateElement("Option");
                    opt.InnerText = f;
                    optionsNode.AppendChild(opt);
                }

            }

            return doc.InnerXml;
        }

        /// <summary>
        /// Leaves the document unchanged when the XPath matches nothing, so a template without the
        /// element is not an error.
        /// </summary>
        private static void SetNodeValue(XmlNode xml, string xpathNodeName, string value)
        {
            var node = xml.SelectSingleNode(xpathNodeName);
            if (node != null)
            {
                node.InnerText = value;
            }
        }
    }
}
