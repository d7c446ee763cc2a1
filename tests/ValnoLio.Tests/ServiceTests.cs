/*
 * Runs the built program under mono-service in a fresh copy of its output folder, then plays both
 * sides of its traffic. Tills connect to the agent port and exchange XML. Terminals connect to the
 * core port from their own loopback addresses and exchange raw messages. All traffic in either
 * direction goes through Send and Receive, which add and strip a big-endian 2-byte length. The
 * constructor writes the settings, starts the process and blocks until the agent port accepts a
 * connection. Dispose stops the process if it still runs and deletes the folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml;
using ValnoLio.Xml;
using Xunit;

namespace ValnoLio.Tests
{
    /// <summary>
    /// The program as its users run it: mono-service in a copy of the output folder, with its own
    /// ValnoLio.ini (free ports, the terminal link on), a configured till terminal and a
    /// pay-at-table terminal's ini. Tills and terminals are played over TCP with the 2-byte length
    /// framing; terminals connect from their own loopback address, as terminals have their own.
    /// </summary>
    public class ServiceTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so each test gets its own folder, ini, logs,
        /// lock file and service process.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "valnolio-service-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Both ports go into the ini below. The constructor polls the agent port to know the
        /// service is up.
        /// </summary>
        private readonly int _agentPort = Loopback.FreePort();
        private readonly int _corePort = Loopback.FreePort();
        private readonly Process _service;

        public ServiceTests()
        {
            // The copy source is the folder that holds the ValnoLio assembly, which is the test
            // output folder.
            string output = Path.GetDirectoryName(typeof(ValnoLio).Assembly.Location);
            foreach (string file in Directory.GetFiles(output, "*", SearchOption.AllDirectories))
            {
                // Substring keeps the path relative to the output folder, leading separator
                // included, so subfolders are rebuilt: output/BaxiIniFiles/a.ini becomes
                // _folder/BaxiIniFiles/a.ini. A later line writes into BaxiIniFiles without
                // creating it, so that folder has to come from this copy.
                string target = _folder + file.Substring(output.Length);
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target);
            }
            // Logs go under the temp folder so tests can read them. DelegateCommunication=1 turns
            // the terminal link on, which the link tests need.
            File.WriteAllText(Path.Combine(_folder, "ValnoLio.ini"), "LogPath=" + Path.Combine(_folder, "logs") + "\nBaxiAgentPort=" + _agentPort +
                "\nDelegateCommunication=1\nBaxiCorePort=" + _corePort + "\nLinkMaxConnections=3\nLinkTimeoutPolling=100\nLinkTimeout=60000\n");
            // Only terminal 12345678 is configured. The till test expects an error for 99999999
            // because that id is absent here.
            File.WriteAllText(Path.Combine(_folder, "MultiterminalConfig.xml"), "<MultiBaxi><Terminal Id=\"12345678\" Name=\"Till 1\" PosId=\"0001\" Connection=\"TCP\"/></MultiBaxi>");
            // The file is named after terminal id 10000001 with PayTable=1. The pay-at-table test
            // identifies its terminal with that id.
            File.WriteAllText(Path.Combine(_folder, "BaxiIniFiles", "10000001_baxi.ini"), "PayTable=1\nCurrencyCode=978\nLanguage=no\n");
            // --no-daemon keeps mono-service in the foreground, so _service is the service itself
            // and the SIGTERM and Kill reach it. -l puts the lock file in the folder and -d sets
            // the working directory to it.
            _service = Process.Start(new ProcessStartInfo("mono-service", "--no-daemon -l:" + Path.Combine(_folder, "service.lock") + " -d:" + _folder + " ValnoLio.exe")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
            });
            // Output is redirected and drained by an empty handler, so a full pipe cannot block
            // the service's writes.
            _service.OutputDataReceived += (sender, e) => { };
            _service.BeginOutputReadLine();
            // Polls every 100 ms for up to 30 s. It fails early if the process has exited, for
            // example because it rejected its settings.
            for (var until = DateTime.Now.AddSeconds(30); !Connects(_agentPort); Thread.Sleep(100))
            {
                Assert.True(DateTime.Now < until && !_service.HasExited, "the service does not listen on BaxiAgentPort");
            }
        }

        public void Dispose()
        {
            // Skipped once the SIGTERM test has already stopped the service.
            if (!_service.HasExited)
            {
                _service.Kill();
            }
            // The recursive delete removes the copied binaries, logs and lock file together.
            Directory.Delete(_folder, true);
        }

        /// <summary>
        /// A connect-then-close probe. It returns true as soon as anything accepts on the port and
        /// false on a refusal. The service sees each probe as a real connection.
        /// </summary>
        private static bool Connects(int port)
        {
            try
            {
                new TcpClient("127.0.0.1", port).Close();
                return true;
            }
            catch (SocketException)
            {
                return false;
            }
        }

        internal static TcpClient Connect(int port, string from)
        {
            // Binding to a chosen loopback address with port 0 lets the system pick the local
            // port, and the service sees that source address. The 10 s receive timeout makes a
            // missing answer fail the test with an IOException instead of hanging it.
            var client = new TcpClient(new IPEndPoint(IPAddress.Parse(from), 0)) { ReceiveTimeout = 10000 };
            client.Connect(IPAddress.Loopback, port);
            return client;
        }

        private static void Send(TcpClient client, byte[] message)
        {
            // One write a frame: the terminal link takes a frame from one read.
            byte[] frame = new byte[message.Length + 2];
            // High byte first, then low byte: a 300-byte message gets the header 0x01 0x2C.
            frame[0] = (byte)(message.Length >> 8);
            frame[1] = (byte)message.Length;
            message.CopyTo(frame, 2);
            client.GetStream().Write(frame, 0, frame.Length);
        }

        private static byte[] Receive(TcpClient client)
        {
            byte[] header = Read(client, 2);
            // Rebuilds the big-endian length: header 0x01 0x2C gives (1 << 8) | 44 = 300, and then
            // exactly 300 bytes are read.
            return Read(client, (header[0] << 8) | header[1]);
        }

        private static byte[] Read(TcpClient client, int length)
        {
            byte[] buffer = new byte[length];
            // A stream read may return fewer bytes than asked, so it loops until the buffer is
            // full. A read of 0 means the peer closed, and the assert stops the test instead of
            // looping forever.
            for (int read = 0; read < length;)
            {
                int n = client.GetStream().Read(buffer, read, length - read);
                Assert.True(n > 0, "connection closed");
                read += n;
            }
            return buffer;
        }

        internal static XmlDocument Ask(TcpClient till, string terminalId, string request)
        {
            // Wraps the body in the request envelope for ECR1 and the given terminal. The answer
            // is taken as the next frame on the same connection, so requests on one till must go
            // one at a time.
            Send(till, Encoding.UTF8.GetBytes("<NetsRequest><MessageHeader ECRID=\"ECR1\" TerminalID=\"" + terminalId + "\" VersionNumber=\"\"/>" + request + "</NetsRequest>"));
            return Answer(till);
        }

        private static XmlDocument Answer(TcpClient till)
        {
            // Decodes the frame as UTF-8 and parses it, so callers can read it by XPath.
            return XmlUtils.XmlFromString(Encoding.UTF8.GetString(Receive(till)));
        }

        /// <summary>
        /// A terminal on the link: it takes the agent's Open and names itself in its 0x63 message.
        /// </summary>
        private TcpClient ConnectTerminal(string from, string terminalId)
        {
            TcpClient terminal = Connect(_corePort, from);
            // The agent speaks first with a bare "O". The terminal must read it before it names
            // itself.
            Assert.Equal("O", Encoding.UTF8.GetString(Receive(terminal)));
            // The message is byte 0x63, "1001", the id length as three digits, then the id:
            // "TERM0042" gives 0x63 "1001" "008" "TERM0042". The 0x63 is a literal of its own
            // because C# \x takes up to four hex digits, and "\x631001" would be read as a single
            // character.
            Send(terminal, Encoding.ASCII.GetBytes("\x63" + "1001" + terminalId.Length.ToString("000") + terminalId));
            return terminal;
        }

        [Fact]
        public void ServiceStartsListensWritesItsLogAndStopsOnSigterm()
        {
            // The constructor only waited for the agent port, so the core port is checked here
            // before stopping.
            for (var until = DateTime.Now.AddSeconds(30); !Connects(_corePort); Thread.Sleep(100))
            {
                Assert.True(DateTime.Now < until, "the service does not listen on BaxiCorePort");
            }

            // SIGTERM is sent through the kill command so the service runs its own stop path and
            // logs its stop line. Process.Kill would not give it that chance.
            Process.Start("kill", "-TERM " + _service.Id).WaitForExit();

            // Allows up to 15 s for the stop path to finish before the log is read.
            Assert.True(_service.WaitForExit(15000));
            // Only the first file matching the log name pattern is read. It must show the port
            // read from the ini and the stop line.
            string log = File.ReadAllText(Directory.GetFiles(Path.Combine(_folder, "logs"), "BaxiAgent_*.log")[0]);
            Assert.Contains("BaxiAgentPort==" + _agentPort, log);
            Assert.Contains("BaxiAgent Stopped", log);
        }

        [Fact]
        public void TillOpensAndPaysAConfiguredTerminalAndIsToldOfUnknownTerminalsAndNonXml()
        {
            using (TcpClient till = Connect(_agentPort, "127.0.0.1"))
            {
                // An Open on the configured terminal must be answered with a terminal-ready
                // element.
                Assert.True(XPathUtil.XmlXpathMatch(Ask(till, "12345678", "<Open/>"), "/NetsResponse/Dfs13TerminalReady"));
                // A transfer of 12500 must come back in local mode, with TotalAmount equal to the
                // amount sent.
                var localMode = Ask(till, "12345678", "<Dfs13TransferAmount><OperId>0001</OperId><TransactionType>48</TransactionType><Amount1>12500</Amount1></Dfs13TransferAmount>");
                Assert.Equal("12500", XmlUtils.GetNodeValue(localMode, "/NetsResponse/Dfs13LocalMode/TotalAmount"));

                // An id absent from MultiterminalConfig.xml gets an error with code 8013.
                Assert.Equal("8013", XmlUtils.GetNodeValue(Ask(till, "99999999", "<Open/>"), "/NetsResponse/Dfs13Error/ErrorCode"));
                // An unclosed document, still correctly framed, gets code 8014 on the same
                // connection.
                Send(till, Encoding.UTF8.GetBytes("<NetsRequest>"));
                Assert.Equal("8014", XmlUtils.GetNodeValue(Answer(till), "/NetsResponse/Dfs13Error/ErrorCode"));
            }
        }

        /// <summary>
        /// Once the link terminal's ready message is out, named by its id, the till pays on it and
        /// gets the terminal's answer.
        /// </summary>
        private XmlDocument PayOnTheLink(TcpClient till, TcpClient terminal, string terminalId, string amount)
        {
            // Holds the till's request until the log shows the terminal's id with ECRID BaxiCore.
            // Until then the agent cannot route by that id, and the request could arrive first.
            WaitForTheLog("ECRID=\"BaxiCore\" TerminalID=\"" + terminalId + "\"");
            Send(till, Encoding.UTF8.GetBytes("<NetsRequest><MessageHeader ECRID=\"ECR1\" TerminalID=\"" + terminalId + "\" VersionNumber=\"\"/>" +
                "<Dfs13TransferAmount><OperId>0001</OperId><TransactionType>48</TransactionType><Amount1>" + amount + "</Amount1></Dfs13TransferAmount></NetsRequest>"));

            string request = Encoding.UTF8.GetString(Receive(terminal));
            // The payment reaches the terminal as text starting with "A" and carrying Amount1.
            Assert.StartsWith("A", request);
            Assert.Contains("Amount1=" + amount, request);
            // The terminal answers with newline-separated key=value pairs. The agent turns them
            // into the XML the till receives.
            Send(terminal, Encoding.UTF8.GetBytes("LResult=0\nTotalAmount=" + amount + "\nTerminalID=" + terminalId));
            return Answer(till);
        }

        private void WaitForTheLog(string text)
        {
            string log = Directory.GetFiles(Path.Combine(_folder, "logs"), "BaxiAgent_*.log")[0];
            // Rereads the whole log every 50 ms for up to 10 s. Only the first matching log file
            // is watched.
            for (var until = DateTime.Now.AddSeconds(10); !File.ReadAllText(log).Contains(text); Thread.Sleep(50))
            {
                Assert.True(DateTime.Now < until, "not in the log: " + text);
            }
        }

        [Fact]
        public void TerminalOnTheLinkIsReachableByItsIdAndItsAnswerReachesTheTill()
        {
            // The terminal connects first and from its own address, so it is on the link before
            // the till asks for it.
            using (TcpClient terminal = ConnectTerminal("127.0.0.2", "TERM0042"))
            using (TcpClient till = Connect(_agentPort, "127.0.0.1"))
            {
                var localMode = PayOnTheLink(till, terminal, "TERM0042", "700");

                // The answer's header must name the link terminal, not the till's configured one.
                Assert.Equal("TERM0042", XmlUtils.GetNodeValue(localMode, "/NetsResponse/MessageHeader/@TerminalID"));
                Assert.Equal("700", XmlUtils.GetNodeValue(localMode, "/NetsResponse/Dfs13LocalMode/TotalAmount"));
            }
        }

        [Fact]
        public void ATerminalInTheSlotOfOneThatLeftIsNotHeardByTheTillThatAskedTheOneThatLeft()
        {
            // A single till connection serves both terminals, so any answer tied to the first
            // terminal would show up on it.
            using (TcpClient till = Connect(_agentPort, "127.0.0.1"))
            {
                using (TcpClient first = ConnectTerminal("127.0.0.4", "55500001"))
                {
                    PayOnTheLink(till, first, "55500001", "700");
                }
                // The link has pushed the slot back on its pool, so the next terminal takes it.
                WaitForTheLog("After disconnect");

                // The second terminal uses a new address and id, and it takes the slot the first
                // one freed.
                using (TcpClient next = ConnectTerminal("127.0.0.5", "55500004"))
                {
                    var localMode = PayOnTheLink(till, next, "55500004", "800");

                    // 800 proves the answer came from the new terminal's payment and not from
                    // anything left over from the first one.
                    Assert.Equal("800", XmlUtils.GetNodeValue(localMode, "/NetsResponse/Dfs13LocalMode/TotalAmount"));
                }
            }
        }

        [Fact]
        public void PayAtTableTerminalOnTheLinkGetsTheIdleScreenAndItsMenuChoiceIsAnswered()
        {
            using (TcpClient terminal = ConnectTerminal("127.0.0.3", "10000001"))
            {
                // After identifying, the pay-at-table terminal is sent the idle screen: "I", then
                // a title line and the menu lines.
                Assert.Equal("IBetal ved bordet\nLogg inn\nAdministrasjon", Encoding.UTF8.GetString(Receive(terminal)));

                // "J" followed by JSON is the terminal's reply. Value "1" picks the first menu
                // line after the title.
                Send(terminal, Encoding.UTF8.GetBytes("J{\"da\":{\"ver\":\"1.0\",\"type\":999,\"action\":999,\"t2ra\":{\"ver\":\"1.0\",\"results\":[{\"id\":999,\"value\":\"1\"}]}}}"));

                // Log in: the terminal is asked for the cashier id (query 51).
                string login = Encoding.UTF8.GetString(Receive(terminal));
                Assert.StartsWith("J", login);
                Assert.Contains("\"id\":51", login);
            }
        }
    }
}
