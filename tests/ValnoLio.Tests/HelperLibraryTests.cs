/*
 * Tests the helper library on its own: XPath reads and writes on an XmlDocument, the round trip of
 * bytes through separator text and XML, ini lookups, and log output to Logger.LogDir. The ini and
 * logger tests change a file and static state that other tests share, so each puts back the
 * previous ini text or log folder in a finally block.
 */
using System;
using System.IO;
using System.Reflection;
using ValnoLio.Log;
using ValnoLio.Miscellaneous;
using ValnoLio.PropertyHandlers;
using ValnoLio.Xml;
using Xunit;

namespace ValnoLio.Tests
{
    public class HelperLibraryTests
    {
        private const string Request =
            "<NetsRequest><MessageHeader ECRID=\"ECR1\" TerminalID=\"T1\"/><Open/></NetsRequest>";

        [Fact]
        public void XPathLookupsReadAndWriteElementsAndAttributes()
        {
            var xml = XmlUtils.XmlFromString(Request);

            Assert.Equal("T1", XmlUtils.GetNodeValue(xml, "/NetsRequest/MessageHeader/@TerminalID"));
            Assert.Null(XmlUtils.GetNodeValue(xml, "/NetsRequest/Dfs13TransferAmount/Amount1"));
            Assert.True(XPathUtil.XmlXpathMatch(xml, "/NetsRequest/Open"));
            // A malformed XPath expression gives null instead of throwing.
            Assert.Null(XPathUtil.XmlXpathNodeGet(xml, "/NetsRequest/[bad"));

            XmlUtils.SetNodeValue(xml, "/NetsRequest/MessageHeader/@ECRID", "ECR2");
            // Setting a value on a path that selects no node must not throw.
            XmlUtils.SetNodeValue(xml, "/NetsRequest/Missing", "ignored");
            XmlUtils.SetNodeAttribute(xml, "/NetsRequest/MessageHeader", "VersionNumber", "1");

            Assert.Equal("ECR2", XPathUtil.XmlXPathNodeValue_String(xml, "/NetsRequest/MessageHeader/@ECRID"));
            Assert.Equal(1, XPathUtil.XmlXPathNodeValue_Int(xml, "/NetsRequest/MessageHeader/@VersionNumber"));
            // Text that PrettyXml cannot parse comes back as it was.
            Assert.Equal("not xml", XmlUtils.PrettyXml("not xml"));
        }

        [Fact]
        public void SeparatorsSurviveTheTripThroughXmlText()
        {
            byte[] tld = { 0x31, 0x1E, 0x32, 0x1F, 0xFF };

            // BytesToString then SeparatorsToString turn the bytes into element text, and
            // StringToSeparators then StringToBytes must undo both steps in the opposite order.
            string text = Misc.SeparatorsToString(Misc.BytesToString(tld));
            var xml = XmlUtils.XmlFromString("<Data/>");
            XmlUtils.SetNodeValue(xml, "/Data", text);
            // The document is serialized and parsed again, so the text must also survive XML
            // escaping.
            string back = XmlUtils.GetNodeValue(XmlUtils.XmlFromString(XmlUtils.StringFromXml(xml)), "/Data");

            Assert.Equal(tld, Misc.StringToBytes(Misc.StringToSeparators(back)));
            // A null array gives an empty string, not null.
            Assert.Equal(string.Empty, Misc.BytesToString(null));
        }

        [Fact]
        public void IniGivesValuesAndMarksMissingKeys()
        {
            // IniHandler reads ValnoLio.ini beside the assembly, so the test overwrites that file
            // and puts its text back in finally.
            string ini = Path.Combine(Path.GetDirectoryName(typeof(IniHandler).Assembly.Location), "ValnoLio.ini");
            string shipped = File.ReadAllText(ini);
            File.WriteAllText(ini, "[Agent]\n; comment\n LogPath = /tmp/x \nBaxiCorePort=6010\r\nLinkTimeout=soon\n");
            try
            {
                var handler = new IniHandler();
                Assert.Equal("/tmp/x", handler.GetIniFileEntryValueStr("LogPath"));
                Assert.Equal(6010, handler.GetIniFileEntryValueInt("BaxiCorePort"));
                // A value that is not an integer and an absent key both give -1 from the Int
                // getter.
                Assert.Equal(-1, handler.GetIniFileEntryValueInt("LinkTimeout"));
                Assert.Equal(-1, handler.GetIniFileEntryValueInt("EnableTls"));
                Assert.Equal(string.Empty, handler.GetIniFileEntryValueStr("Missing"));
            }
            finally
            {
                File.WriteAllText(ini, shipped);
            }
        }

        [Fact]
        public void LogLinesReachLogDirAndAnUnusableFolderIsSurvived()
        {
            string dir = Path.Combine(Path.GetTempPath(), "valnolio-log-" + Guid.NewGuid().ToString("N"));
            string previous = Logger.LogDir;
            try
            {
                Logger.LogDir = dir;
                Logger.Warn("Test", "written to the folder");
                Assert.Contains("written to the folder", File.ReadAllText(Directory.GetFiles(dir)[0]));

                // A plain file named "file" makes dir/file/sub impossible to create, so the next
                // log call must not throw even though its line cannot be written.
                File.WriteAllText(dir + "/file", "");
                Logger.LogDir = dir + "/file/sub";
                Logger.Msg("Test", "not writable");
            }
            finally
            {
                // LogDir is static, so the previous folder is restored before the temp folder is
                // deleted.
                Logger.LogDir = previous;
                Directory.Delete(dir, true);
            }
        }
    }
}
