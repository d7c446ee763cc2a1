/*
 * Reads and writes the terminal list in MultiterminalConfig.xml next to the assembly, whose
 * MultiBaxi root holds one Terminal element per terminal, and converts terminal lists to and from
 * the GetListOfTerminalsFromXmlConfig text used in responses. Whole-file writes go through
 * XmlSerializer, while add, edit and remove load the file as an XmlDocument, change single
 * elements and save it back. Edit and remove find elements by attribute position, so they rely on
 * Id, Name, PosId and Connection being the first four attributes in that order, which both the
 * serializer and AddNewTerminal produce.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using ValnoLio;

namespace MultiterminalXMLHandler
{
    public static class XMLHandler
    {
        /// <summary>
        /// Must stay above _pathtoXmlFile, since static initializers run in textual order.
        /// </summary>
        static private string DirDelimiter = ValnoLio.Miscellaneous.Misc.GetDirectoryDelimiter();
        static private String _pathtoXmlFile = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + DirDelimiter + "MultiterminalConfig.xml";
        /// <summary>
        /// XmlSerializer instances built with a custom root are not cached by the framework and
        /// each construction generates a serialization assembly, so these two are held for reuse. A
        /// List&lt;Terminal&gt; and a Terminal[] map to the same XML, so text written by one is
        /// read back by the other.
        /// </summary>
        private static XmlSerializer serializeTermList = new XmlSerializer(typeof(List<Terminal>), new XmlRootAttribute("GetListOfTerminalsFromXmlConfig"));
        private static XmlSerializer deSerializeTermList = new XmlSerializer(typeof(Terminal[]), new XmlRootAttribute("GetListOfTerminalsFromXmlConfig"));
        
        public static void CreateTerminalsConfigFile(List<Terminal> terminals)
        {
            XmlSerializer serializer =
            new XmlSerializer(typeof(Terminal[]),
            new XmlRootAttribute("MultiBaxi"));

            // StreamWriter overwrites any existing file. Only the four configuration fields are
            // copied, so InBankMode and IsConnected are written as the constructor's "false" and
            // PayAtTable as false, whatever the source objects held.
            using (TextWriter w = new StreamWriter(_pathtoXmlFile))
            {
                serializer.Serialize(w, (from t in terminals
                                     select new Terminal
                                     {
                                         Id = t.Id,
                                         Name = t.Name,
                                         PosId = t.PosId,
                                         ConnectionType = t.ConnectionType
                                     }).ToArray());
            }            
        }

        public static ConcurrentDictionary<string, Terminal> DeserializeTerminal()
        {
            XmlSerializer deSerializer = new XmlSerializer(typeof(Terminal[]), new XmlRootAttribute("MultiBaxi"));
            ConcurrentDictionary<string, Terminal> list = new ConcurrentDictionary<string, Terminal>();
            try
            {
                // A missing file or unreadable XML yields an empty dictionary, never null; errors
                // are logged.
                if (File.Exists(_pathtoXmlFile))
                {
                    using (TextReader reader = new StreamReader(_pathtoXmlFile))
                    {
                        Terminal[] terms = (Terminal[])deSerializer.Deserialize(reader);
                        foreach (Terminal t in terms)
                        {
                            // TryAdd keeps the first terminal for a repeated Id and drops later
                            // ones.
                            list.TryAdd(t.Id, t);
                        }
                        return list;
                    }
                }
            }
            catch (Exception e)
            {
                ValnoLio.Log.Logger.Msg("XMLHandler.DeserializeTerminal", e.Message);
            }
            return list;
        }

        public static List<Terminal> DeserializeTerminal(string xml)
        {
            List<Terminal> terms = new List<Terminal>();
            try
            {
                // Expects the GetListOfTerminalsFromXmlConfig root that SerializeTerminalList
                // writes; anything else is logged and an empty list returned.
                using (XmlReader reader = XmlReader.Create(new StringReader(xml)))
                {
                    terms = ((Terminal[])deSerializeTermList.Deserialize(reader)).ToList();
                    return terms;
                }
            }
            catch (Exception e)
            {
                ValnoLio.Log.Logger.Msg("XMLHandler.DeserializeTerminal", e.Message);
            }
            return terms;
        }        


        public static string SerializeTerminalList(List<Terminal> list)
        {
            StringBuilder sb = new StringBuilder();
            try
            {
                // An XmlWriter over a StringBuilder declares utf-16 as encoding. On failure the
                // error is logged and whatever text was built so far, possibly none, is returned.
                using (XmlWriter writer = XmlWriter.Create(sb))
                {
                    serializeTermList.Serialize(writer, list);
                }
            }
            catch(Exception e)
            {
                ValnoLio.Log.Logger.Msg("XMLHandler.SerializeTerminalList", e.Message);
            }
            return sb.ToString();
        }

        public static bool AddNewTerminal(Terminal t)
        {
            bool success = false;
            var doc = new XmlDocument();
            
            // Without a config file the first terminal creates it through the serializer instead.
            if (File.Exists(_pathtoXmlFile))
            {
                doc.Load(_pathtoXmlFile);
                // The duplicate test below is a text search over the whole document for '
                // Id="<id>"' including the closing quote, so adding "T1" is refused when T1 exists
                // but not when only T10 does.
                XmlElement root = doc.DocumentElement;
                //Check if Terminal exist
                if (!doc.InnerXml.Contains(" Id=\"" + t.Id + "\""))
                {
                    XmlElement newEl = doc.CreateElement("Terminal");
                    // Attributes are set in the order the serializer writes them, keeping Id first
                    // and Name, PosId and Connection at positions 1 to 3 for EditTerminal and
                    // RemoveTerminalFromXml.
                    newEl.SetAttribute("Id", t.Id);
                    newEl.SetAttribute("Name", t.Name);
                    newEl.SetAttribute("PosId", t.PosId);
                    newEl.SetAttribute("Connection", t.ConnectionType);
                    
                    // Attach the new node in the root of the document
                    root.AppendChild(newEl);
                    doc.DocumentElement.AppendChild(newEl);

                    // Save .xml
                    doc.Save(_pathtoXmlFile);
                    success = true;
                    
                }
                else
                {
                    success = false;
                }
               
            }
            else
            {
                //Create Config from scratch
                List<Terminal> list = new List<Terminal>() { t };
                CreateTerminalsConfigFile(list);                
                success = true;
            }        
            return success;
        }

        public static bool EditTerminal(Terminal t)
        {
            bool success = false;
            var doc = new XmlDocument();

            if (File.Exists(_pathtoXmlFile))
            {
                doc.Load(_pathtoXmlFile);
                XmlNodeList nodes = doc.SelectNodes("/MultiBaxi/Terminal");
                foreach (XmlNode n in nodes)
                {
                    // Matches only when Id is the first attribute, then overwrites positions 1 to
                    // 3 as Name, PosId and Connection.
                    if(n.Attributes[0].Name == "Id" && n.Attributes[0].Value == t.Id)
                    {
                        n.Attributes[1].Value = t.Name;
                        n.Attributes[2].Value = t.PosId;
                        n.Attributes[3].Value = t.ConnectionType;
                    }                    
                }
                //Save new xml file
                doc.Save(_pathtoXmlFile);
                // True whenever the file exists, even if no element carried the id.
                success = true;
            }            
            return success;
        }

        public static bool RemoveTerminalFromXml(string terminalId, out XmlDocument bkxml)
        {
            bool success = false;
            var doc = new XmlDocument();

            if (File.Exists(_pathtoXmlFile))
            {
                doc.Load(_pathtoXmlFile);
                // The clone is taken before any removal and handed back so RestoreXml can undo the
                // change.
                bkxml = (XmlDocument)doc.Clone();                
                XmlNodeList nodes = doc.SelectNodes("/MultiBaxi/Terminal");
                foreach (XmlNode n in nodes)
                {
                    if(n.Attributes[0].Name == "Id" && n.Attributes[0].Value == terminalId)
                    {                        
                        n.ParentNode.RemoveChild(n);
                    }                    
                }
                doc.Save(_pathtoXmlFile);
                // True whenever the file exists, whether or not the id was found; bkxml is null
                // only when the file is missing.
                return true;
            }
            bkxml = null;
            return success;
        }

        public static void RestoreXml(XmlDocument bkXml)
        {
            if (File.Exists(_pathtoXmlFile))
            {
                XmlDocument doc = new XmlDocument();
                doc.Load(_pathtoXmlFile);
                // In both branches the backup document is what gets saved over the config file.
                doc = bkXml;
                doc.Save(_pathtoXmlFile);
            }
            else
            {
                bkXml.Save(_pathtoXmlFile);
            }
        }
    }
}
