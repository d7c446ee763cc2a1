/*
 * Tests MultiTerminalService's terminal table against MultiterminalConfig.xml and the ini files
 * beside the assembly. The constructor clears leftovers through Dispose and then loads the table.
 * Tests add, edit and remove terminals with NetsRequest documents built by Request, then check the
 * config text, the ini lines and BaxiTable. Every terminal written here has an id ending in 2222,
 * so the cleanup pattern also catches backups and renamed link inis.
 */
using System;
using System.IO;
using System.Linq;
using MultiterminalXMLHandler;
using ValnoLio.Xml;
using Xunit;

namespace ValnoLio.Tests
{
    /// <summary>
    /// The terminal table as the agent keeps it: MultiterminalConfig.xml and BaxiIniFiles/ beside the
    /// assembly. Each test starts without a config file and removes what it wrote.
    /// </summary>
    public class TerminalTableTests : IDisposable
    {
        private static readonly string Folder = Path.GetDirectoryName(typeof(MultiTerminalService).Assembly.Location);
        private static readonly string ConfigFile = Path.Combine(Folder, "MultiterminalConfig.xml");
        private static readonly string IniFolder = Path.Combine(Folder, "BaxiIniFiles");

        public TerminalTableTests()
        {
            // Runs cleanup first so the table loads without a previous test's config file.
            Dispose();
            MultiTerminalService.CreateInstancesForMultiterminal();
        }

        public void Dispose()
        {
            File.Delete(ConfigFile);
            // Matches 22222222_baxi.ini, its backup, and the link test's 1000150002222 and T2222
            // files, including the other address's backup.
            foreach (string ini in Directory.GetFiles(IniFolder, "*2222_baxi.ini"))
            {
                File.Delete(ini);
            }
        }

        private static bool Add(string name = "Till 2", string comPort = "3")
        {
            // Returns AddNewTerminal's result, which is false for an id already in the table.
            return MultiTerminalService.AddNewTerminal(Request("AddNewTerminal", name, comPort));
        }

        private static System.Xml.XmlDocument Request(string kind, string name, string comPort)
        {
            // The kind becomes the element name, so one builder serves AddNewTerminal and
            // EditTerminal; only the name and COM port vary.
            return XmlUtils.XmlFromString("<NetsRequest><MultiterminalConfigRequest><" + kind + " Id=\"22222222\" Name=\"" + name +
                "\" PosId=\"0002\" ConnectionType=\"TCP\" SocketListener=\"1\" SocketListenerPort=\"2000\" ComPort=\"" + comPort +
                "\" BaudRate=\"115200\"/></MultiterminalConfigRequest></NetsRequest>");
        }

        private static string[] IniLines(string name = "22222222_baxi.ini")
        {
            return File.ReadAllLines(Path.Combine(IniFolder, name)).Select(l => l.Trim()).ToArray();
        }

        [Fact]
        public void TheConfigFileIsReadAndTheListReadsBack()
        {
            File.WriteAllText(ConfigFile, "<MultiBaxi><Terminal Id=\"11111111\" Name=\"Till 1\" PosId=\"0001\" Connection=\"TCP\" InBankMode=\"false\" IsConnected=\"false\" PayAtTable=\"false\"/></MultiBaxi>");

            MultiTerminalService.CreateInstancesForMultiterminal();

            Assert.NotNull(MultiTerminalService.BaxiTable["11111111"].Converter);
            // Round-trips the list response through DeserializeTerminal; the file's Connection
            // attribute reads back as ConnectionType.
            var listed = XMLHandler.DeserializeTerminal(MultiTerminalService.CreateMultiTerminalConfigListResponse()).Single();
            Assert.Equal("Till 1", listed.Name);
            Assert.Equal("TCP", listed.ConnectionType);
        }

        [Fact]
        public void AddWritesTheTerminalAndItsIniAndRefusesTheSameIdAgain()
        {
            Assert.True(Add());

            Assert.Contains("Id=\"22222222\"", File.ReadAllText(ConfigFile));
            // Every expected line must be among the ini's lines; a terminal added this way gets
            // DelegateCommunication=0.
            Assert.Subset(IniLines().ToHashSet(), new[] { "SocketListener=1", "SocketListenerPort=2000", "ComPort=3", "BaudRate=115200", "DelegateCommunication=0" }.ToHashSet());
            Assert.Equal("Till 2", MultiTerminalService.BaxiTable["22222222"].Name);

            // A second add with the same id is refused even under another name.
            Assert.False(Add("Other"));
        }

        [Fact]
        public void WithTheOpiInterfaceTheIniNamesTheVendorAndThePos()
        {
            // Setting is static, so it is reset in finally to keep other tests at 0.
            global::ValnoLio.PropertyHandlers.Setting.OPIInterface = 1;
            try
            {
                Add();
            }
            finally
            {
                global::ValnoLio.PropertyHandlers.Setting.OPIInterface = 0;
            }

            var vendor = IniLines().Single(l => l.StartsWith("VendorInfoExtended="));
            Assert.StartsWith("VendorInfoExtended=OPI;Baxi.Agent;", vendor);
            // The vendor line ends with the PosId 0002 taken from Request.
            Assert.EndsWith(";0002;", vendor);
        }

        [Fact]
        public void EditChangesTheConfigAndTheIni()
        {
            Add();

            MultiTerminalService.EditTerminal(Request("EditTerminal", "Bar", "4"));

            Assert.Contains("Name=\"Bar\"", File.ReadAllText(ConfigFile));
            Assert.Contains("ComPort=4", IniLines());
            Assert.Equal("Bar", MultiTerminalService.BaxiTable["22222222"].Name);
        }

        [Fact]
        public void RemoveDropsTheTerminalAndKeepsItsIniAsBackup()
        {
            Add();

            Assert.True(MultiTerminalService.RemoveTerminal("22222222"));

            Assert.DoesNotContain("22222222", File.ReadAllText(ConfigFile));
            Assert.False(File.Exists(Path.Combine(IniFolder, "22222222_baxi.ini")));
            Assert.Contains("ComPort=3", IniLines("backup_22222222_baxi.ini"));
            Assert.False(MultiTerminalService.BaxiTable.ContainsKey("22222222"));
        }

        [Fact]
        public void ALinkTerminalTakesAndClearsOnlyTheBackupOfItsOwnAddress()
        {
            // A backup for another address, 10-0-0-12, whose name also ends with the id T2222.
            string other = Path.Combine(IniFolder, "backup_10-0-0-12_T2222_baxi.ini");
            File.WriteAllText(other, "ComPort=9\r\n");

            Assert.True(MultiTerminalService.AddNewTerminalForDelegateComm("1000150002222", "10-0-0-1", "1", "6004"));
            // The new terminal at 10-0-0-1 must not take that backup's content.
            Assert.DoesNotContain("ComPort=9", IniLines("1000150002222_baxi.ini"));
            MultiTerminalService.ChangeIpAddressToTerminalId("1000150002222", "10-0-0-1", "T2222", "1", "6004");

            // The rename to T2222 leaves the other address's backup in place.
            Assert.True(File.Exists(other));
            Assert.Contains("DelegateCommunication=1", IniLines("T2222_baxi.ini"));
        }
    }
}
