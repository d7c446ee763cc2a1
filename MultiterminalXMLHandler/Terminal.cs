using System;
using System.Xml.Serialization;


namespace MultiterminalXMLHandler
{
    /// <summary>
    /// Shape of one MultiBaxi/Terminal element. XmlSerializer needs the public parameterless
    /// constructor, and the attribute order follows declaration order, which
    /// XMLHandler.EditTerminal relies on.
    /// </summary>
    public class Terminal
    {
        [XmlAttribute]
        public string Id { get; set; }

        [XmlAttribute]
        public string Name { get; set; }

        [XmlAttribute]

        // Cashier-ID, 4 characters, PosId should be same as cashier id if operated by one cashier (else more than one pos can use the same terminal)
        public string PosId { get; set; }
        
        /// <summary>
        /// Written as "Connection", the same name XMLHandler.AddNewTerminal uses.
        /// </summary>
        [XmlAttribute("Connection")]
        public string ConnectionType { get; set; }
        
        // Active Terminal Properties

        [XmlAttribute("InBankMode")]
        public string IsTerminalInBankMode { get; set; }

        [XmlAttribute("IsConnected")]
        public string IsTerminalConnected { get; set; }


        //Multiterminal message converter instance per Terminal
        [XmlIgnore]
        public NetsMessageConverter.MessageConverter Converter { get; set; }


        [XmlAttribute]
        public bool PayAtTable { get; set; }


        /// <summary>
        /// Flags start as the text "false" so Convert.ToBoolean can read them before any update.
        /// </summary>
        public Terminal()
        {
            Id = string.Empty;
            Name = string.Empty;
            PosId = string.Empty;
            ConnectionType = string.Empty;
            IsTerminalInBankMode = "false";
            IsTerminalConnected = "false";
            PayAtTable = false;
        }
    }
}
