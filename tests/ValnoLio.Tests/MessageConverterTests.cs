/*
 * Drives MessageConverter through Input with NetsRequest documents and checks the NetsResponse
 * documents it raises on OnOutput. Each test gets a new converter, so the terminal starts closed;
 * most tests send Open first, and the requests that follow get local-mode answers that echo their
 * values. Some tests also hook BaxiCtrl, Logger.LogDir or a per-terminal ini file to watch side
 * effects. The last test sends 200 requests from parallel threads and expects one answer for each.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Xml;
using NetsMessageConverter;
using ValnoLio.Log;
using ValnoLio.Xml;
using Xunit;

namespace ValnoLio.Tests
{
    public class MessageConverterTests
    {
        /// <summary>
        /// xUnit makes a new instance of the class for each test, so no open state carries over
        /// between tests.
        /// </summary>
        private readonly MessageConverter _converter = new MessageConverter();
        private readonly List<XmlDocument> _output = new List<XmlDocument>();

        public MessageConverterTests()
        {
            // In the parallel test the handler runs on several threads at once, so Add is guarded
            // by a lock on the list.
            _converter.OnOutput += (converter, xml, broadcast) => { lock (_output) _output.Add(xml); };
        }

        /// <summary>
        /// Sends one request from ECR1 for the terminal and gives the replies it caused.
        /// </summary>
        private List<XmlDocument> Send(string request, string terminalId = "T1")
        {
            // Send expects the replies to be raised during Input; they are copied out, so a later
            // Clear leaves the returned list unchanged.
            _output.Clear();
            _converter.Input(XmlUtils.XmlFromString("<NetsRequest><MessageHeader ECRID=\"ECR1\" TerminalID=\"" + terminalId +
                "\" VersionNumber=\"\"/>" + request + "</NetsRequest>"));
            return _output.ToList();
        }

        private static string Value(XmlDocument xml, string xpath)
        {
            // Paths are relative to the response root: "MethodRejected/Code" reads
            // /NetsResponse/MethodRejected/Code.
            return XmlUtils.GetNodeValue(xml, "/NetsResponse/" + xpath);
        }

        [Fact]
        public void OpenAnswersTerminalReadyAndRequestsOutsideOpenAreRejected()
        {
            // Single() also checks that each request causes exactly one reply.
            var rejected = Send("<Dfs13TransferAmount><TransactionType>48</TransactionType><Amount1>100</Amount1></Dfs13TransferAmount>").Single();
            Assert.Equal("1", Value(rejected, "MethodRejected/Code"));
            Assert.Equal("Terminal not open", Value(rejected, "MethodRejected/Info"));

            var ready = Send("<Open/>").Single();
            Assert.NotNull(ready.SelectSingleNode("/NetsResponse/Dfs13TerminalReady"));
            Assert.Equal("T1", Value(ready, "MessageHeader/@TerminalID"));
            Assert.Equal("ECR1", Value(ready, "MessageHeader/@ECRID"));

            // Close gives no reply, and requests made after it are rejected as they were before
            // Open, so the open state is cleared.
            Assert.Empty(Send("<Close/>"));
            Assert.Equal("1", Value(Send("<Dfs13Administration><AdmCode>12592</AdmCode></Dfs13Administration>").Single(), "MethodRejected/Code"));
        }

        [Fact]
        public void TransferAmountAnswersLocalModeWithTheAmountAndABadAmountAnswersFormatError()
        {
            Send("<Open/>");

            var localMode = Send("<Dfs13TransferAmount><OperId>0001</OperId><TransactionType>48</TransactionType><Amount1>12500</Amount1></Dfs13TransferAmount>").Single();
            Assert.Equal("0", Value(localMode, "Dfs13LocalMode/Result"));
            Assert.Equal("12500", Value(localMode, "Dfs13LocalMode/TotalAmount"));
            Assert.Equal("T1", Value(localMode, "Dfs13LocalMode/TerminalID"));
            // Only the presence of a time stamp is checked, not its format.
            Assert.NotEmpty(Value(localMode, "Dfs13LocalMode/TimeStamp"));

            // A comma in Amount1 fails as a number and is answered with Dfs13Error 8014 instead of
            // local mode.
            var error = Send("<Dfs13TransferAmount><TransactionType>48</TransactionType><Amount1>12,50</Amount1></Dfs13TransferAmount>").Single();
            Assert.Equal("8014", Value(error, "Dfs13Error/ErrorCode"));
        }

        [Fact]
        public void AdministrationCardDataAndBankRequestsReachTheLibraryWithTheirValues()
        {
            Send("<Open/>");

            Assert.Equal("12592", Value(Send("<Dfs13Administration><OperId>0001</OperId><AdmCode>12592</AdmCode></Dfs13Administration>").Single(), "Dfs13LocalMode/ResultData"));
            string logDir = Logger.LogDir;
            // Logging goes to a dedicated folder, so every log line written while the card data is
            // handled can be searched for the full number.
            Logger.LogDir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "ValnoLio.Tests", "CardDataLog")).FullName;
            XmlDocument card;
            try
            {
                card = Send("<Dfs13TransferCardData><Origin>2</Origin><Track2>4571990000001234=2512</Track2></Dfs13TransferCardData>").Single();
                // The full number must appear in no log file; the reply carries only the masked
                // form that keeps the last four digits.
                Assert.DoesNotContain("4571990000001234", string.Concat(Directory.GetFiles(Logger.LogDir).Select(File.ReadAllText)));
            }
            finally
            {
                // LogDir is static, so the previous folder is restored even when an assertion
                // fails.
                Directory.Delete(Logger.LogDir, true);
                Logger.LogDir = logDir;
            }
            Assert.Equal("2", Value(card, "Dfs13LocalMode/ResultData"));
            Assert.Equal("************1234", Value(card, "Dfs13LocalMode/TruncatedPAN"));
            var bib = Send("<Dfs13BibTransaction><Amount>500</Amount><TransactionData>gift</TransactionData></Dfs13BibTransaction>").Single();
            Assert.Equal("500", Value(bib, "Dfs13LocalMode/TotalAmount"));
            Assert.Equal("gift", Value(bib, "Dfs13LocalMode/OptionalData"));
            Assert.Equal("3", Value(Send("<Dfs13BibAdministration><AdmCode>3</AdmCode><OperId>0001</OperId></Dfs13BibAdministration>").Single(), "Dfs13LocalMode/ResultData"));
        }

        [Fact]
        public void SendTldComesBackWithItsSeparatorsAndSendJsonIsAccepted()
        {
            Send("<Open/>");

            // [RS] and [US] stand for separator bytes in the text, and Dfs13TldReceived must give
            // them back unchanged.
            var tld = Send("<Dfs13SendTld><TldType>TLD</TldType><Data>1001003ABC[RS]2002[US]01</Data></Dfs13SendTld>").Single();
            Assert.Equal("TLD", Value(tld, "Dfs13TldReceived/TldType"));
            Assert.Equal("1001003ABC[RS]2002[US]01", Value(tld, "Dfs13TldReceived/Data"));

            // SendJson is accepted without any reply.
            Assert.Empty(Send("<Dfs13SendJson><Data>{\"screen\":1}</Data></Dfs13SendJson>"));
        }

        [Fact]
        public void SetBaxiPropertiesChangesWhatBaxiPropertiesReports()
        {
            Assert.Equal("0", Value(Send("<BaxiProperties/>").Single(), "BaxiProperties/PrinterWidth"));

            var replies = Send("<SetBaxiProperties><PrinterWidth>42</PrinterWidth><HostIpAddress>127.0.0.1</HostIpAddress></SetBaxiProperties>");
            // Setting properties may cause more than one reply, so only the last one is checked
            // for the SetBaxiProperties acknowledgement.
            Assert.NotNull(replies.Last().SelectSingleNode("/NetsResponse/SetBaxiProperties"));

            var properties = Send("<BaxiProperties/>").Single();
            Assert.Equal("42", Value(properties, "BaxiProperties/PrinterWidth"));
            Assert.Equal("127.0.0.1", Value(properties, "BaxiProperties/HostIpAddress"));
        }

        [Fact]
        public void InitPayAtTableHandsTitleAndOptionsToTheLibrary()
        {
            string screen = null;
            // With DelegateCommunication at 1 and OnCoreIsOpenDelegate answering true, the library
            // passes terminal messages to OnCoreSendMessageToTerminal, where the bytes are
            // captured as UTF-8 text.
            _converter.BaxiCtrl.DelegateCommunication = 1;
            _converter.BaxiCtrl.OnCoreIsOpenDelegate += id => true;
            _converter.BaxiCtrl.OnCoreSendMessageToTerminal += (id, buffer, length) => screen = Encoding.UTF8.GetString(buffer, 0, length);
            Send("<Open/>");

            Assert.Empty(Send("<InitPayAtTable><Title>Table 12</Title><Options><Option>Pay</Option><Option>Split</Option></Options></InitPayAtTable>"));
            // The ECR gets no reply; the terminal gets "I", the title, then each option, all
            // joined by newlines.
            Assert.Equal("ITable 12\nPay\nSplit", screen);
        }

        [Fact]
        public void TerminalReadyCarriesThePayTableDataOfTheTerminalsIni()
        {
            // The converter reads BaxiIniFiles/<terminal id>_baxi.ini beside its assembly, so
            // terminal PT1 selects the file written here.
            string ini = Path.Combine(Path.GetDirectoryName(typeof(MessageConverter).Assembly.Location), "BaxiIniFiles", "PT1_baxi.ini");
            File.WriteAllText(ini, "PayTable=1\r\nCurrencyCode=578\r\nLanguage=NO\r\n");
            try
            {
                var ready = Send("<Open/>", "PT1").Single();
                // The ini values arrive as JSON inside OptionalData of the ready reply; only the
                // currency entry is checked.
                Assert.Contains("\"CurrencyCode\":\"578\"", Value(ready, "OptionalData"));
            }
            finally
            {
                File.Delete(ini);
            }
        }

        [Fact]
        public void RequestsFromManyThreadsAreEachAnsweredOnce()
        {
            Send("<Open/>");
            _output.Clear();

            // The upper bound of Parallel.For is exclusive, so the amounts 1 to 200 are each sent
            // once.
            Parallel.For(1, 201, amount => _converter.Input(XmlUtils.XmlFromString(
                "<NetsRequest><MessageHeader ECRID=\"ECR1\" TerminalID=\"T1\"/><Dfs13TransferAmount><TransactionType>48</TransactionType><Amount1>" +
                amount + "</Amount1></Dfs13TransferAmount></NetsRequest>")));

            // Replies may arrive in any order, so the amounts are sorted numerically before the
            // comparison; a lost or doubled reply changes the sequence.
            Assert.Equal(Enumerable.Range(1, 200).Select(a => a.ToString()), _output.Select(x => Value(x, "Dfs13LocalMode/TotalAmount")).OrderBy(int.Parse));
        }
    }
}
