/*
 * Maps XML response documents onto objects through XmlSerializer attributes. AgentResponse holds
 * one optional child per kind of message, and its Type property decides which kind a deserialized
 * response is by testing those children in a fixed order. The other classes describe nested parts:
 * the header attributes, a localized message catalogue made of Language and Message entries, and
 * LocalMode, a flat set of transaction result fields.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace RenbeDor.Models
{
    /// <summary>
    /// Each Dfs13 property and CurrencyMode maps to a child element of the same name. They default
    /// to null so that an absent element can be told apart from a present one, which is what Type
    /// relies on.
    /// </summary>
    [XmlRoot(ElementName = "NetsResponse")]
    public class AgentResponse
    {
        public AgentResponseHeader MessageHeader { get; set; }
        public string Dfs13TerminalReady { get; set; } = null;
        public JsonResponse Dfs13JsonReceived { get; set; } = null;
        public JsonResponse CurrencyMode { get; set; } = null;
        public TLD Dfs13TldReceived { get; set; } = null;
        public LocalMode Dfs13LocalMode { get; set; } = null;
        public ReceivedText Dfs13PrintText { get; set; } = null;
        public ReceivedText Dfs13DisplayText { get; set; } = null;

        /// <summary>
        /// Computed on every read and never stored; XmlSerializer ignores it because it has no
        /// setter. The first match wins, so a response with both a Json and a PrintText child
        /// reports Json. CurrencyMode is not tested, so a response carrying only it yields Default.
        /// </summary>
        public MessageType Type
        {
            get
            {
                // Compares with string.Empty, not null: a missing element leaves null and fails
                // here, while an empty <Dfs13TerminalReady/> element passes. Any non-empty text
                // also fails this test.
                if (Dfs13TerminalReady == string.Empty)
                {
                    return MessageType.TerminalReady;
                }

                if (Dfs13JsonReceived != null)
                {
                    return MessageType.Json;
                }

                if (Dfs13LocalMode != null)
                {
                    return MessageType.LocalMode;
                }

                if (Dfs13PrintText != null)
                {
                    return MessageType.PrintText;
                }

                if (Dfs13DisplayText != null)
                {
                    return MessageType.DisplayText;
                }

                if (Dfs13TldReceived != null)
                {
                    return MessageType.TLD;
                }

                // Reached for an empty response, or one whose only content is CurrencyMode or
                // non-empty terminal-ready text.
                return MessageType.Default;
            }
        }
    }

    /// <summary>
    /// Read from attributes of the MessageHeader element; all three stay strings with no
    /// validation.
    /// </summary>
    public class AgentResponseHeader
    {
        [XmlAttribute(AttributeName = "ECRID")]
        public string EcrId { get; set; }

        [XmlAttribute(AttributeName = "TerminalID")]
        public string TerminalId { get; set; }

        [XmlAttribute(AttributeName = "VersionNumber")]
        public string VersionNumber { get; set; }
    }

    /// <summary>
    /// Holds the text of a Data child; Dfs13JsonReceived and CurrencyMode both use this shape.
    /// </summary>
    public class JsonResponse
    {
        public string Data { get; set; }
    }

    /// <summary>
    /// Count is kept as a string, so no numeric check happens on load.
    /// </summary>
    [XmlRoot(ElementName = "Language")]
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
        [XmlAttribute(AttributeName = "Id")]
        public string Id { get; set; }

        [XmlAttribute(AttributeName = "Language")]
        public string Language { get; set; }

        [XmlAttribute(AttributeName = "Value")]
        public string Value { get; set; }
    }

    /// <summary>
    /// Language and Message items repeat directly under the Messages root with no wrapper element,
    /// because XmlElement on a list flattens its items.
    /// </summary>
    [XmlRoot(ElementName = "Messages")]
    public class LanguageMessages
    {
        [XmlElement(ElementName = "Language")]
        public List<Language> Language { get; set; }

        [XmlElement(ElementName = "Message")]
        public List<Message> Message { get; set; }

        [XmlAttribute(AttributeName = "TimeStamp")]
        public string TimeStamp { get; set; }

        [XmlAttribute(AttributeName = "ApplicationVersion")]
        public string ApplicationVersion { get; set; }
    }

    /// <summary>
    /// XmlRoot only applies when this class is deserialized on its own; inside AgentResponse the
    /// element name comes from the Dfs13LocalMode property, which matches it. Result is the only
    /// typed field: a missing Result element leaves 0, and non-numeric text makes deserialization
    /// throw. Amounts, identifiers and timestamps stay raw strings for the consumer to parse.
    /// </summary>
    [XmlRoot(ElementName = "Dfs13LocalMode")]
    public class LocalMode
    {
        [XmlElement(ElementName = "Result")]
        public int Result { get; set; }

        [XmlElement(ElementName = "ResultData")]
        public string ResultData { get; set; }

        [XmlElement(ElementName = "Accumulator")]
        public string Accumulator { get; set; }

        [XmlElement(ElementName = "IssuerID")]
        public string IssuerID { get; set; }

        [XmlElement(ElementName = "TruncatedPAN")]
        public string TruncatedPAN { get; set; }

        [XmlElement(ElementName = "TimeStamp")]
        public string TimeStamp { get; set; }

        [XmlElement(ElementName = "CVM")]
        public string CVM { get; set; }

        [XmlElement(ElementName = "SessionNumber")]
        public string SessionNumber { get; set; }

        [XmlElement(ElementName = "StanAuth")]
        public string StanAuth { get; set; }

        [XmlElement(ElementName = "SequenceNumber")]
        public string SequenceNumber { get; set; }

        [XmlElement(ElementName = "TotalAmount")]
        public string TotalAmount { get; set; }

        [XmlElement(ElementName = "RejectionSource")]
        public string RejectionSource { get; set; }

        [XmlElement(ElementName = "RejectionReason")]
        public string RejectionReason { get; set; }

        [XmlElement(ElementName = "TipAmount")]
        public string TipAmount { get; set; }

        [XmlElement(ElementName = "SurchargeAmount")]
        public string SurchargeAmount { get; set; }

        [XmlElement(ElementName = "TerminalID")]
        public string TerminalID { get; set; }

        [XmlElement(ElementName = "SiteID")]
        public string SiteID { get; set; }

        [XmlElement(ElementName = "CardIssuerName")]
        public string CardIssuerName { get; set; }

        [XmlElement(ElementName = "ResponseCode")]
        public string ResponseCode { get; set; }

        [XmlElement(ElementName = "TCC")]
        public string TCC { get; set; }

        [XmlElement(ElementName = "AID")]
        public string AID { get; set; }

        [XmlElement(ElementName = "TVR")]
        public string TVR { get; set; }

        [XmlElement(ElementName = "TSI")]
        public string TSI { get; set; }

        [XmlElement(ElementName = "ATC")]
        public string ATC { get; set; }

        [XmlElement(ElementName = "AED")]
        public string AED { get; set; }

        [XmlElement(ElementName = "IAC")]
        public string IAC { get; set; }

        [XmlElement(ElementName = "OrganisationNumber")]
        public string OrganisationNumber { get; set; }

        [XmlElement(ElementName = "BankAgent")]
        public string BankAgent { get; set; }

        [XmlElement(ElementName = "EncryptedPAN")]
        public string EncryptedPAN { get; set; }

        [XmlElement(ElementName = "AccountType")]
        public string AccountType { get; set; }

        [XmlElement(ElementName = "OptionalData")]
        public string OptionalData { get; set; }

        [XmlElement(ElementName = "XZCounter")]
        public string XZCounter { get; set; }

        [XmlElement(ElementName = "TransactionType")]
        public string TransactionType { get; set; }

        [XmlElement(ElementName = "PAR")]
        public string PAR { get; set; }

        [XmlElement(ElementName = "ProductType")]
        public string ProductType { get; set; }

    }
}
