/*
 * Keeps the agent's table of payment terminals in memory and keeps it in step with two stores on
 * disk: the shared XML configuration, handled through XMLHandler, and one ini file per terminal in
 * an ini folder next to the assembly. CreateInstancesForMultiterminal fills the table and has to
 * run before the methods that use it. Adding, editing and removing a terminal change the XML
 * first, then the ini file (copied from a template, edited in place, or renamed to a backup), and
 * then the table. Delegated terminals get an ini under an IP-based name that is later renamed to
 * the terminal id, reusing earlier backups.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections.Concurrent;
using System.Xml;
using System.Net.Sockets;
using System.IO;
using System.Text.RegularExpressions;
using System.Reflection;
using ValnoLio;
using System.Timers;
using System.IO.Pipes;


namespace MultiterminalXMLHandler
{
    public static class MultiTerminalService
    {
        /// <summary>
        /// Terminals keyed by terminal id, each carrying its own MessageConverter. It stays null
        /// until CreateInstancesForMultiterminal runs, and several methods here dereference it
        /// without checking, so that call has to come first.
        /// </summary>
        public static ConcurrentDictionary<string, Terminal> BaxiTable;
        
        /// <summary>
        ///  Active Terminals
        /// </summary>
        #region Active Terminal Methods
        public static bool GetIsTerminalConncected(string terminalId)
        {
            // Reads the converter's flag, which UpdateIsTerminalConnected keeps in step with the
            // stored string. The id must already be in BaxiTable: the dictionary indexer throws
            // KeyNotFoundException otherwise.
            return BaxiTable[terminalId].Converter.IsTerminalConnected;
        }

        public static bool GetIsTerminalInBankMode(string terminalId)
        {
            Terminal t;
            // Unlike the connected check, an unknown id yields false here rather than an
            // exception.
            BaxiTable.TryGetValue(terminalId, out t);
            if (t == null)
            {
                return false;
            }
            // The flag is stored as text; Convert.ToBoolean accepts "True" or "False" in any case
            // (as written by bool.ToString and the constructor's "false"), returns false for null
            // and throws FormatException for any other text.
            return Convert.ToBoolean(t.IsTerminalInBankMode);
        }
        #endregion

        /// <summary>
        /// Multiterminal Services
        /// </summary>
        #region Multiterminal Services
        public static void CreateInstancesForMultiterminal()
        {
            // Deserialization restores the stored fields but not the converter, which is marked
            // XmlIgnore, so the loop below has to create one per terminal.
            BaxiTable = XMLHandler.DeserializeTerminal();
            if (BaxiTable == null)
            { 
                // Couldn't create terminals from XML config
                BaxiTable = new ConcurrentDictionary<string, Terminal>();
            }

            foreach( KeyValuePair<string,Terminal> t in BaxiTable )
            {
                // Every entry gets a fresh converter, so converter state from an earlier call of
                // this method is discarded.
                t.Value.Converter = new NetsMessageConverter.MessageConverter();
            }
        }       

        /// <summary>
        /// Creates an XML for closing the Terminal
        /// </summary>
        /// <param name="terminalId"></param>
        /// <returns>XML with close ecr request</returns>
        private static XmlDocument CreateCloseRequest(string terminalId)
        {
            // Starts from a fixed Close template whose header attributes are empty, then fills two
            // of them by XPath: for terminal "T1" ECRID becomes the fixed prefix followed by "T1"
            // and TerminalID becomes "T1", while VersionNumber stays empty.
            XmlDocument closeEcrRequest = new XmlDocument();
            string xmlString = "<?xml version=\"1.0\" encoding=\"UTF-8\"?> " +
                                "\r\n<NetsRequest>\r\n  <MessageHeader ECRID=\"\" TerminalID=\"\" VersionNumber=\"\"/> " +
                                "\r\n  <Close/>\r\n</NetsRequest>";
            closeEcrRequest.LoadXml(xmlString);
            
            ValnoLio.Xml.XmlUtils.SetNodeValue(closeEcrRequest, "/NetsRequest/MessageHeader/@ECRID", ("BaxiAgentEcr_" + terminalId));
            ValnoLio.Xml.XmlUtils.SetNodeValue(closeEcrRequest, "/NetsRequest/MessageHeader/@TerminalID", terminalId);
            return closeEcrRequest;
        }       

        #endregion

        ///<summary>
        /// Mulitterminal Config - Agent Main Config
        ///</summary>        
        #region Agent Main Config
        public static void UpdateConnectionList(string terminalId, string name, string conType, string posId)
        {
            // Upsert: an existing entry keeps its converter and flags and only has name,
            // connection type and POS id replaced; an unknown id gets a new Terminal with a fresh
            // converter.
            Terminal t;
            BaxiTable.TryGetValue(terminalId, out t);
                
            if (t != null)
            {
                t.Name = name;
                t.ConnectionType = conType;
                t.PosId = posId;
            }
            else
            {
                Terminal newT = new Terminal();
                newT.Id = terminalId;
                newT.Name = name;
                newT.ConnectionType = conType;
                newT.PosId = posId;
                newT.Converter = new NetsMessageConverter.MessageConverter();
                // If the id was added by another thread after the lookup above, TryAdd returns
                // false and the entry already in the table is kept.
                BaxiTable.TryAdd(terminalId, newT);           
            }
        }

        public static string CreateMultiTerminalConfigListResponse()
        {
            //create a list for serializing
            List<Terminal> response = (from t in BaxiTable
                                       select t.Value).ToList();            
            // The list is a snapshot of the table's values; it is serialized under the
            // GetListOfTerminalsFromXmlConfig root with the converter left out and the flags as
            // attributes, the format XMLHandler.DeserializeTerminal(string) reads back.
            return XMLHandler.SerializeTerminalList(response);            
        }

        public static void UpdateIsTerminalInBankMode(string termId, bool isInBankMode)
        {
            // Unlike the neighbouring update methods, this one tolerates a table that is null or
            // empty and then does nothing.
            if (BaxiTable != null && BaxiTable.Count > 0)
            {
                Terminal t;
                BaxiTable.TryGetValue(termId, out t);
                if (t != null)
                {
                    // Stored as "True" or "False" from bool.ToString, the form
                    // GetIsTerminalInBankMode parses back.
                    t.IsTerminalInBankMode = isInBankMode.ToString();
                }
            }
        }

        public static void UpdateIsTerminalConnected(string termId, bool isConnected)
        {
            Terminal t;
            BaxiTable.TryGetValue(termId, out t);
            if (t != null)
            {
                // Both copies are set: the string goes into serialized responses, while the
                // converter flag is what GetIsTerminalConncected reads.
                t.IsTerminalConnected = isConnected.ToString();
                t.Converter.IsTerminalConnected = isConnected;
            }
        }
        #endregion

        #region AgentWindow - Terminal CRUD

        public static bool AddNewTerminal(XmlDocument xml)
        {
            //Get the Xml configuration
            XmlNode node = xml.SelectSingleNode("NetsRequest/MultiterminalConfigRequest/AddNewTerminal");
            // The AddNewTerminal node and all eight attributes must be present; a missing
            // attribute makes the indexer return null and .Value throw NullReferenceException.
            string id = node.Attributes["Id"].Value;
            string name = node.Attributes["Name"].Value;
            string posId = node.Attributes["PosId"].Value;
            string conType = node.Attributes["ConnectionType"].Value;
            string socketListener = node.Attributes["SocketListener"].Value;
            string socketListenerPort = node.Attributes["SocketListenerPort"].Value;
            string comPort = node.Attributes["ComPort"].Value;
            string baudRate = node.Attributes["BaudRate"].Value;
            string vendorInfoExtended = "";

            if( ValnoLio.PropertyHandlers.Setting.OPIInterface == 1)
            {
                // With the OPI interface on, the vendor string joins fixed text, the executing
                // assembly's version and the PosId with semicolons and ends with a semicolon.
                vendorInfoExtended = "OPI;Baxi.Agent;" + Assembly.GetExecutingAssembly().GetName().Version.ToString() + ";" + posId + ";";
            }
            // The id becomes part of a file name, so it is checked before anything is written: an
            // id such as "..\x" resolves outside the ini folder and the terminal is refused with
            // false.
            if (!IsInBaxiIniFolder(_pathtoBaxiIniFolder + id + "_baxi.ini"))
            {
                return false;
            }
            //Create Terminal
            Terminal terminal = new Terminal{ Id = id, Name = name, PosId = posId, ConnectionType = conType };

            // False when the XML already holds this id; then no ini file is made and the table is
            // left untouched.
            bool success = XMLHandler.AddNewTerminal(terminal);

            if (success)
            {
                // Create a template at the folder to be used as configs for the new Terminal
                string pathToBaxiTemplateIni = _pathtoBaxiIniFolder + "baxiTemplate.ini";
                var tcpComm = CreateKeyValueProperties(socketListener, socketListenerPort, comPort, baudRate);
                Dictionary<string, string> vendorInfExt = null;
                if (ValnoLio.PropertyHandlers.Setting.OPIInterface == 1)
                { 
                    vendorInfExt = CreateKeyValuePropertiesForVendorInfo(vendorInfoExtended);
                }
               

                // Without the template no ini file is created, yet success stays true and the
                // table is still updated below.
                if (File.Exists(pathToBaxiTemplateIni))
                {
                    try
                    {
                        // Overwrite is on, so a leftover ini for this id is replaced by a fresh
                        // template copy before the values are written.
                        File.Copy(pathToBaxiTemplateIni, _pathtoBaxiIniFolder + id + "_baxi.ini", true);
                        PutValuesInBaxiIniFile(_pathtoBaxiIniFolder + id + "_baxi.ini", tcpComm);
                        //if OPI interface set VendorInfoExtended in ini-file
                        if (ValnoLio.PropertyHandlers.Setting.OPIInterface == 1 && vendorInfExt != null)
                        {
                            // Written in a separate pass so the vendor key only changes when OPI
                            // is on; PutValuesInBaxiIniFile skips keys the template does not
                            // contain.
                            PutValuesInBaxiIniFile(_pathtoBaxiIniFolder + id + "_baxi.ini", vendorInfExt);
                        }
                    }
                    catch (Exception e)
                    {

                        // A copy or write failure only flips the result; the XML entry already
                        // added stays, and the table is still updated below.
                        success = false;
                    }
                }
                
                UpdateConnectionList(id, name, conType, posId); // Update agent's table 
            }    
            return success;
        }

        public static void EditTerminal(XmlDocument xml)
        {
            //Get the Xml configuration
            XmlNode node = xml.SelectSingleNode("NetsRequest/MultiterminalConfigRequest/EditTerminal");
            // Same attributes as AddNewTerminal; a missing node or attribute throws
            // NullReferenceException.
            string id = node.Attributes["Id"].Value;
            string name = node.Attributes["Name"].Value;
            string posId = node.Attributes["PosId"].Value;
            string conType = node.Attributes["ConnectionType"].Value;
            string socketListener = node.Attributes["SocketListener"].Value;
            string socketListenerPort = node.Attributes["SocketListenerPort"].Value;
            string comPort = node.Attributes["ComPort"].Value;
            string baudRate = node.Attributes["BaudRate"].Value;

            //First update Terminal in the xml config while preserving terminal's baxi config            
            Terminal terminal = new Terminal { Id = id, Name = name, PosId = posId, ConnectionType = conType };
            // The result is not checked: with no XML file nothing is written there, but the ini
            // update below still runs.
            XMLHandler.EditTerminal(terminal);
            
            var tcpComm = CreateKeyValueProperties(socketListener, socketListenerPort, comPort, baudRate);            
                        
            // Update the Terminal's Baxi File accordingly
            string pathToBaxiIni = _pathtoBaxiIniFolder + id + "_baxi.ini";
            // The in-memory table is refreshed only when the ini file exists inside the folder;
            // otherwise the edit reaches the XML alone.
            if (IsInBaxiIniFolder(pathToBaxiIni) && File.Exists(pathToBaxiIni))
            {
                try
                {
                    // Empty values keep the ini's current settings, so a blank field does not wipe
                    // them, but DelegateCommunication is always written and so is reset to its
                    // default "0". Write errors are swallowed and the table update still runs.
                    PutValuesInBaxiIniFile(pathToBaxiIni, tcpComm);
                }
                catch (Exception e)
                {
                }
                UpdateConnectionList(id, name, conType, posId); // Update agent's table 
            }
        }

        public static bool RemoveTerminal(string terminalId)
        {        
            bool succeeded = false;
            // Order matters: the XML is changed first with a clone kept, the ini file is renamed
            // next, and only then is the terminal dropped from the table, so a failed rename can
            // be rolled back without touching memory.
            XmlDocument bkXml = new XmlDocument();
            
            // Remove Terminal from xml - keep a backup to use if failure occurs
            succeeded = XMLHandler.RemoveTerminalFromXml(terminalId, out bkXml);
           
            //if no error occurred 
            if (succeeded)
            { 
                // Remove Terminal ini file
                succeeded = CreateIniFileBackup(terminalId);
                // A missing ini file, or one whose rename fails, undoes the XML removal by writing
                // the saved clone back.
                if (!succeeded)
                {
                    // restore xml file if we cannot remove the initial ini file
                    XMLHandler.RestoreXml(bkXml);
                    return false;
                }

                //Remove terminal from dictionary
                try
                {
                    Terminal t;
                    // TryRemove just returns false for an id absent from the table, so the method
                    // still reports true once both files were handled.
                    BaxiTable.TryRemove(terminalId, out t);
                    t = null;
                    return true;
                }
                catch (Exception e)
                {
                    ValnoLio.Log.Logger.Msg("MultiTerminalService.RemoveTerminal", "Could not remove terminal: " + terminalId);
                    return false;
                }
            }
            // Reached only when the XML file did not exist, in which case succeeded is false.
            return succeeded;        
        }

        #endregion
        /// <summary>
        /// The ini step runs first and its result is what this method returns, whether or not the
        /// id was in the table.
        /// </summary>
        public static bool RemoveAutoConnectedTerminal(string terminalId, string ipAndPortNoDots, string ipAddressStr)
        {
            // Remove Terminal ini file
            bool succeeded = DeleteAutoConnectedIniFile(terminalId, ipAndPortNoDots, ipAddressStr);
            //if no error occurred 
            if (BaxiTable.TryRemove(terminalId, out Terminal t))
            {
                //successful removal from dictionary
                try
                {
                    t = null;
                    return succeeded;
                }
                catch (Exception ex)
                {
                    ValnoLio.Log.Logger.Warn("MultiTerminalService - RemoveAutoConnectedTerminal", "****MultiTerminalService RemoveAutoConnectedTerminal**** " + terminalId);
                    ValnoLio.Log.Logger.Warn("MultiTerminalService - RemoveAutoConnectedTerminal", ex.Message);
                    ValnoLio.Log.Logger.Warn("MultiTerminalService - RemoveAutoConnectedTerminal", ex.StackTrace);
                    return false;
                }
            }
            return succeeded;
        }

        #region Private helper functions
        private static bool DeleteAutoConnectedIniFile(string terminalId, string ipAndPortNoDots, string ipAddressStr)
        {
            string configFileName = string.Empty;
            // Without a terminal id the ini is still named after IP and port
            // ("<ipAndPortNoDots>_baxi.ini") and is deleted outright; a file that is already gone
            // counts as success.
            if (string.IsNullOrEmpty(terminalId))
            {
                configFileName = _pathtoBaxiIniFolder + ipAndPortNoDots + "_baxi.ini";
                try
                {
                    if (File.Exists(configFileName))
                    {
                        File.Delete(configFileName);  //File delete
                    }
                    return true;
                }
                catch (Exception) 
                {
                    ValnoLio.Log.Logger.Msg("MultiTerminalService.DeleteAutoConnectedIniFile", "Could not delete " + configFileName + " file.");
                    return false;
                }
            }
            else
            {
                configFileName = _pathtoBaxiIniFolder + terminalId + "_baxi.ini";
                // Named backup_<ip>_<id>_baxi.ini, the form AddNewTerminalForDelegateComm searches
                // with "backup_<ip>_*.ini" and ChangeIpAddressToTerminalId deletes once the
                // terminal is back.
                var bkpFileName = string.Format("{0}backup_{1}_{2}_baxi.ini", _pathtoBaxiIniFolder, ipAddressStr, terminalId); // prepend backup_
                if (!IsInBaxiIniFolder(configFileName) || !IsInBaxiIniFolder(bkpFileName))
                {
                    return false;
                }
                try
                {
                    // File.Move throws IOException when the target exists, so an older backup for
                    // the same IP and id is deleted first.
                    if(File.Exists(bkpFileName))
                    {
                        File.Delete(bkpFileName);  //File delete
                    }
                    File.Move(configFileName, bkpFileName);
                    return true;
                }
                catch (Exception)
                {   // Move operation can fail because the ini file is missing
                    return false;
                }
            }
        }


        private static Dictionary<string, string> CreateKeyValueProperties(string socketListener, string socketPort, string comPort, string baudRate, string delegateCommunication = "0")
        {
            // Keys are the enum member names, e.g. BaxiIniProperty.ComPort gives "ComPort", and
            // must match the ini keys exactly for PutValuesInBaxiIniFile to find them.
            // DelegateCommunication is always included, "0" unless a caller passes another value.
            var terminalValues = new Dictionary<string, string>
            {
                { BaxiIniProperty.SocketListener.ToString(), socketListener },
                { BaxiIniProperty.SocketListenerPort.ToString(), socketPort },
                { BaxiIniProperty.ComPort.ToString(), comPort },
                { BaxiIniProperty.BaudRate.ToString(), baudRate },
                { BaxiIniProperty.DelegateCommunication.ToString(), delegateCommunication }

            };
            return terminalValues;
        }


        private static Dictionary<string, string> CreateKeyValuePropertiesForVendorInfo(string vendorInfo)
        {
            // Single-entry map so the vendor string can be written in its own pass.
            var terminalValues = new Dictionary<string, string>
            {
                { BaxiIniProperty.VendorInfoExtended.ToString(), vendorInfo }
            };
            return terminalValues;
        }

        private static Dictionary<string, string> CreateKeyValuePropertiesForDelegateComm(string delegateCommunication, string socketPort)
        {
            // Delegated communication turns the socket listener off ("0") and sets only the port
            // and the delegate flag, leaving COM port and baud rate as they are in the file.
            var terminalValues = new Dictionary<string, string>
            {
                { BaxiIniProperty.SocketListener.ToString(), "0" },
                { BaxiIniProperty.SocketListenerPort.ToString(), socketPort },
                { BaxiIniProperty.DelegateCommunication.ToString(), delegateCommunication }
            };
            return terminalValues;
        }

        private static void PutValuesInBaxiIniFile(string pathToBaxiFile, Dictionary<string, string> terminalValues)
        {
            // A missing file leaves nothing to update, and no file is created.
            if (File.Exists(pathToBaxiFile))
            {
                string fileText = File.ReadAllText(pathToBaxiFile);
                foreach (var kv in terminalValues)
                {
                    // The pattern is the key, "=" and the rest of the line; "." stops at \n but
                    // takes \r, so in a CRLF file "ComPort=COM1\r" is matched and the appended
                    // "\r" keeps the line ending. Keys are letter-only enum names needing no
                    // escaping, and "SocketListener=" does not match inside "SocketListenerPort=".
                    Regex searchForKeys = new Regex(kv.Key + "=.*");
                    Match m = searchForKeys.Match(fileText);
                    // Only keys already present are changed; a key missing from the file is not
                    // added, and an empty value leaves the current setting in place.
                    if (m.Success && (!string.IsNullOrEmpty(kv.Value))) //dont change properties if new value is empty
                    {
                        // string.Replace changes every occurrence of the matched text; e.g.
                        // ComPort "COM3" turns "ComPort=COM1\r\n" into "ComPort=COM3\r\n".
                        fileText = fileText.Replace(m.Value, kv.Key + "=" + kv.Value + "\r");
                    }
                }
                // The file is rewritten once, after all keys have been applied to the text.
                File.WriteAllText(pathToBaxiFile, fileText);
            }
        }

        private static bool IsInBaxiIniFolder(string path)
        {
            try
            {
                // GetFullPath resolves ".." segments first, so a name like "..\x_baxi.ini"
                // appended to the folder ends up outside it and fails the prefix test.
                string baseFolder = Path.GetFullPath(_pathtoBaxiIniFolder);
                string fullPath = Path.GetFullPath(path);
                return fullPath.StartsWith(baseFolder, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                // Paths GetFullPath rejects, such as ones with invalid characters, count as
                // outside the folder.
                return false;
            }
        }

        private static bool CreateIniFileBackup(string terminalId)
        {
            string fromFileName = _pathtoBaxiIniFolder + terminalId + "_baxi.ini";
            // Returning false here makes RemoveTerminal restore the XML, so a terminal without an
            // ini file is not removed.
            if (!IsInBaxiIniFolder(fromFileName) || !File.Exists(fromFileName))
            { 
                // No ini file to backup
                return false;
            }
            // For id "T1" the file becomes "backup_T1_baxi.ini"; any older backup is deleted first
            // because File.Move throws when the target exists.
            string toFileName = _pathtoBaxiIniFolder + "backup_" + terminalId + "_baxi.ini"; // prepend backup_
            if (!IsInBaxiIniFolder(toFileName))
            {
                return false;
            }
            try
            {
                if (File.Exists(toFileName))
                {
                    File.Delete(toFileName);  //File delete
                }
                File.Move(fromFileName, toFileName);
                return true;
            }
            catch (Exception)
            {   // Move operation can fail because the ini file is missing
                return false;
            }
        }
        #endregion

        #region Multiterminal added for Net Terminal Delegation use
        public static bool AddNewTerminalForDelegateComm(string terminalIp, string ipAddress, string delegateCom, string socketPort)
        {
            // Starts true, so when neither a backup nor the template exists no file is created and
            // the method still reports success.
            bool succeeded = true;
            var tcpComm = CreateKeyValuePropertiesForDelegateComm(delegateCom, socketPort);
            // Looks for a backup left when a terminal at this IP was removed
            // (backup_<ip>_<id>_baxi.ini); the wildcard covers any id for that IP.
            string[] bkupList = Directory.GetFiles(_pathtoBaxiIniFolder, "backup_" + ipAddress + "_*.ini", SearchOption.TopDirectoryOnly);
            if (bkupList.Length > 0)
            {
                //now copy backup to new terminal and start using it
                try
                {
                    // Only the first match is used, and Directory.GetFiles gives no ordering
                    // guarantee, so with several backups for one IP which one is reused is not
                    // fixed. The new file is named after terminalIp.
                    File.Copy(bkupList[0], _pathtoBaxiIniFolder + terminalIp + "_baxi.ini", true);
                    // Delegation values overwrite the restored backup's listener settings while
                    // its other values are kept.
                    PutValuesInBaxiIniFile(_pathtoBaxiIniFolder + terminalIp + "_baxi.ini", tcpComm);
                }
                catch (Exception)
                {
                    succeeded = false;
                }
            }
            else
            {
                // Create from a template
                string pathToBaxiTemplateIni = _pathtoBaxiIniFolder + "baxiTemplate.ini";
                if (File.Exists(pathToBaxiTemplateIni))
                {
                    try
                    {
                        File.Copy(pathToBaxiTemplateIni, _pathtoBaxiIniFolder + terminalIp + "_baxi.ini", true);
                        PutValuesInBaxiIniFile(_pathtoBaxiIniFolder + terminalIp + "_baxi.ini", tcpComm);
                    }
                    catch (Exception)
                    {
                        succeeded = false;
                    }
                }
            }
            return succeeded;
        }

        public static void ChangeIpAddressToTerminalId(string ipAndPort, string ipAddress, string termId, string delegateCom, string socketPort)
        {
            // The ini stored under the IP-and-port name is moved to the terminal id's name once
            // the id is known.
            string pathToBaxiIni = _pathtoBaxiIniFolder + ipAndPort + "_baxi.ini";
            if (File.Exists(pathToBaxiIni))
            {
                try
                {
                    // If the id already has its own ini, that file wins: the IP-named copy is
                    // deleted and only the delegation values are written into the existing one.
                    if (File.Exists(_pathtoBaxiIniFolder + termId + "_baxi.ini"))
                    {
                        var bkupFile = _pathtoBaxiIniFolder + ipAndPort + "_baxi.ini";
                        File.Delete(bkupFile);
                        var tcpComm = CreateKeyValuePropertiesForDelegateComm(delegateCom, socketPort);
                        PutValuesInBaxiIniFile(_pathtoBaxiIniFolder + termId + "_baxi.ini", tcpComm);
                    }
                    else
                    {
                        // Otherwise the IP-named file is renamed as is, so the values written into
                        // it earlier carry over.
                        File.Move(pathToBaxiIni, _pathtoBaxiIniFolder + termId + "_baxi.ini");
                    }
                    //remove backup
                    string[] bkupList = Directory.GetFiles(_pathtoBaxiIniFolder, "backup_" + ipAddress + "_" + termId + "_baxi.ini", SearchOption.TopDirectoryOnly);
                    // The backup for this IP and id is dropped now that the terminal has a live
                    // ini again.
                    if (bkupList.Length > 0)
                    {
                        File.Delete(bkupList[0]);
                    }
                }
                catch (Exception e)
                {
                    // Failures are only logged; the caller gets no result, and steps already done
                    // stay done.
                    ValnoLio.Log.Logger.Msg("MultiTerminalService.ChangeIpAddressToTerminalId", e.Message);
                }
            }
        }
        #endregion
            

        #region Members
        /// <summary>
        /// Static field initializers run in textual order, so DirDelimiter must stay above
        /// _pathtoBaxiIniFolder, which would otherwise be built with the delimiter missing.
        /// </summary>
        static private string DirDelimiter = ValnoLio.Miscellaneous.Misc.GetDirectoryDelimiter();
        /// <summary>
        /// Ends with the delimiter so file names can be appended directly, e.g. id "T1" gives
        /// &lt;assembly folder&gt;&lt;delimiter&gt;BaxiIniFiles&lt;delimiter&gt;T1_baxi.ini.
        /// </summary>
        static private String _pathtoBaxiIniFolder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + DirDelimiter + "BaxiIniFiles" + DirDelimiter;
        #endregion
    }
}
