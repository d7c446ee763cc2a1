/*
 * Configuration model for a script: version, terminal list, a POS driver with a type and string
 * settings, logging, and named commands. Each ScriptCommand carries a Settings block of feature
 * flags, message texts and option items, each null until set. AgentEventArgs carries a terminal
 * id, currency and language codes, and an XmlDocument.
 */
using System;
using System.Collections.Generic;

namespace RenbeDor.Models
{
    public class Script
    {
        public string Version { get; set; }
        public string[] Terminals { get; set; }
        public PosDriver Driver { get; set; }
        public LogConfig Logging { get; set; }
        /// <summary>
        /// Commands are looked up by key; the key and ScriptCommand.Name are separate values, and
        /// nothing here keeps them equal.
        /// </summary>
        public IDictionary<string, ScriptCommand> Commands { get; set; }
    }

    public class PosDriver
    {
        public PosDriverType Type { get; set; }
        public IDictionary<string, string> Settings { get; set; }
    }

    public class ScriptCommand
    {
        public string Name { get; set; }
        public string Step { get; set; } = null;
        public string Type { get; set; }
        public Settings Settings { get; set; }
    }

    public class AgentEventArgs : EventArgs
    {
        public string TerminalId { get; set; }
        public string CurrCode { get; set; }
        public string LangCode { get; set; }
        public System.Xml.XmlDocument Xml { get; set; }
    }

    public class Settings
    {
        public IDictionary<string, bool> Features { get; set; } = null;
        public IDictionary<string, string> Messages { get; set; } = null;
        public OptionItem[] Options { get; set; } = null;
    }

    public class OptionItem
    {
        public string TextId { get; set; } = null;
        public string Name { get; set; }
        public string Value { get; set; }
    }
}
