/*
 * Runs the terminal link for real and checks what it reports. Each test resets the static Setting
 * values in the constructor, because xUnit builds a new instance for every test. It then starts
 * BaxiCoreWorker through Run and connects FakeTerminal clients to the loopback port. The link's
 * two callbacks fill concurrent collections from the link's own threads, so tests poll them with
 * Until rather than reading them at once. FakeTerminal writes and reads frames that carry a
 * two-byte big-endian length before the body. Dispose stops the worker only when Run started it
 * and no test stopped it, then deletes the ini files and certificate left behind.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Xml;
using MultiterminalXMLHandler;
using SocketAsyncServer;
using ValnoLio.Interfaces;
using ValnoLio.PropertyHandlers;
using ValnoLio.Xml;
using Xunit;

namespace ValnoLio.Tests
{
    /// <summary>
    /// The terminal link run for real on a free port with a pool of one terminal. The test plays the
    /// terminal, a TCP client speaking the 2-byte length framing, and the agent's two handlers; the id
    /// handler renames the terminal's ini as the agent does.
    /// </summary>
    public class TerminalLinkTests : IDisposable
    {
        /// <summary>
        /// The directory holding BaxiCore's assembly; the ini folder and the generated certificate
        /// are looked for beside it.
        /// </summary>
        private static readonly string Folder = Path.GetDirectoryName(typeof(BaxiCore).Assembly.Location);
        private static readonly string IniFolder = Path.Combine(Folder, "BaxiIniFiles");
        private readonly BaxiCoreWorker _worker = new BaxiCoreWorker();
        /// <summary>
        /// Keyed by IpAndPortNoDots, which FakeTerminal.Key rebuilds from its local endpoint, so
        /// each test finds the entry for its own connection.
        /// </summary>
        private readonly ConcurrentDictionary<string, IAutoConnectedTerminal> _added = new ConcurrentDictionary<string, IAutoConnectedTerminal>();
        /// <summary>
        /// Entries are "key/id"; a terminal dropped before it reported an id gives "key/", as a
        /// null or empty id adds nothing to the string.
        /// </summary>
        private readonly ConcurrentQueue<string> _removed = new ConcurrentQueue<string>();
        private readonly ConcurrentQueue<string> _ids = new ConcurrentQueue<string>();
        /// <summary>
        /// Tells Dispose whether StopListening is still owed; tests that stop the worker themselves
        /// clear it first so it is not stopped twice.
        /// </summary>
        private bool _running;

        public TerminalLinkTests()
        {
            Setting.BaxiCorePort = Loopback.FreePort();
            Setting.DelegateCommunication = 1;
            // A pool of one, so a second connection is refused while the first holds the slot.
            Setting.LinkMaxConnections = 1;
            Setting.LinkSendMessageDelay = 0;
            Setting.LinkTimeoutPolling = 100;
            Setting.LinkTimeout = 5000;
            Setting.HandShakeTimeout = 5000;
            Setting.EnableTls = 0;
            MultiTerminalService.CreateInstancesForMultiterminal();
            // TcpServerSocket.Init adds BaxiCore's handler to those of earlier runs: the program runs
            // the link once, these tests once each.
            typeof(TcpServerSocket).GetField("_terminalHandleEvent", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(TcpServerSocket.Instance, null);
        }

        public void Dispose()
        {
            if (_running)
            {
                _worker.StopListening();
            }
            // The pattern also matches backup files, since their names end in _baxi.ini too.
            foreach (string ini in Directory.GetFiles(IniFolder, "*_baxi.ini"))
            {
                File.Delete(ini);
            }
            // File.Delete does not throw for a missing file, so this runs safely in tests that
            // never made a certificate.
            File.Delete(Path.Combine(Folder, "localhost.pfx"));
        }

        private void Run()
        {
            // The first callback gets toAdd true when the link takes a terminal into its list and
            // false when it drops it; the second fires once a terminal has reported its id.
            _worker.Run((term, toAdd) =>
            {
                var terminal = (IAutoConnectedTerminal)term;
                if (toAdd)
                {
                    _added[terminal.IpAndPortNoDots] = terminal;
                }
                else
                {
                    _removed.Enqueue(terminal.IpAndPortNoDots + "/" + terminal.TerminalId);
                }
            }, term =>
            {
                var terminal = (IAutoConnectedTerminal)term;
                _ids.Enqueue(terminal.TerminalId);
                // Renames the terminal's ini from its address key to its id, so later checks look
                // for TERM..._baxi.ini.
                MultiTerminalService.ChangeIpAddressToTerminalId(terminal.IpAndPortNoDots, terminal.IpAddressStr, terminal.TerminalId,
                    Setting.DelegateCommunication.ToString(), Setting.BaxiCorePort.ToString());
            });
            _running = true;
        }

        /// <summary>
        /// Checks the condition every 20 ms and fails the test once 10 seconds have passed without
        /// it holding.
        /// </summary>
        private static void Until(Func<bool> condition)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                Assert.True(watch.ElapsedMilliseconds < 10000, "timed out");
                Thread.Sleep(20);
            }
        }

        private IAutoConnectedTerminal Added(FakeTerminal terminal)
        {
            Until(() => _added.ContainsKey(terminal.Key));
            return _added[terminal.Key];
        }

        private static XmlDocument Request(string ecrId, string terminalId, string request)
        {
            // The ids are concatenated without escaping, so they must not contain quotes or angle
            // brackets.
            return XmlUtils.XmlFromString("<NetsRequest><MessageHeader ECRID=\"" + ecrId + "\" TerminalID=\"" + terminalId + "\"/>" + request + "</NetsRequest>");
        }

        private static string[] IniLines(string name)
        {
            // Trimming lets Assert.Contains compare whole "Name=value" lines regardless of
            // surrounding whitespace.
            return File.ReadAllLines(Path.Combine(IniFolder, name)).Select(l => l.Trim()).ToArray();
        }

        /// <summary>
        /// A terminal: one frame a write, as the link reads one frame a read.
        /// </summary>
        private sealed class FakeTerminal : IDisposable
        {
            public readonly TcpClient Client;
            public Stream Stream;

            public FakeTerminal()
            {
                // Retries for up to 10 seconds because the listener may not be up yet just after
                // Run; once past the deadline the filter is false and the SocketException escapes.
                var deadline = DateTime.Now.AddSeconds(10);
                while (true)
                {
                    Client = new TcpClient();
                    try
                    {
                        Client.Connect(IPAddress.Loopback, Setting.BaxiCorePort);
                        Stream = Client.GetStream();
                        // A read that gets nothing for 5 seconds ends with an IOException instead
                        // of blocking the test.
                        Stream.ReadTimeout = 5000;
                        return;
                    }
                    catch (SocketException) when (DateTime.Now < deadline)
                    {
                        Client.Close();
                        Thread.Sleep(50);
                    }
                }
            }

            public string Key => Client.Client.LocalEndPoint.ToString().Replace(".", "").Replace(":", "");

            public void Send(byte type, string text)
            {
                // The body is the type byte followed by the UTF-8 text. For "1001008TERM0002" that
                // is 1 + 15 = 16 bytes, so the header is 0x00 0x10.
                byte[] body = new[] { type }.Concat(Encoding.UTF8.GetBytes(text)).ToArray();
                // The length is written high byte first; only bodies up to 65535 bytes fit the two
                // bytes.
                Send(new[] { (byte)(body.Length >> 8), (byte)body.Length }.Concat(body).ToArray());
            }

            public void Send(byte[] frame)
            {
                Stream.Write(frame, 0, frame.Length);
            }

            public string Read()
            {
                byte[] head = Receive(2);
                // Returns the whole body as text, first byte included, which is why replies are
                // compared as "O" or "Sok".
                return Encoding.UTF8.GetString(Receive(head[0] << 8 | head[1]));
            }

            public byte[] Receive(int count)
            {
                var buffer = new byte[count];
                for (int read = 0; read < count;)
                {
                    // Stream.Read may return fewer bytes than asked, so the loop continues until
                    // count bytes are in; a 0 means the peer closed and fails the test.
                    int n = Stream.Read(buffer, read, count - read);
                    Assert.True(n > 0, "closed by the link");
                    read += n;
                }
                return buffer;
            }

            public bool IsClosedByTheLink()
            {
                try
                {
                    // A 0 is an orderly close. An IOException counts as closed too, whether from a
                    // reset or the 5-second read timeout. A byte that does arrive is consumed.
                    return Stream.Read(new byte[1], 0, 1) == 0;
                }
                catch (IOException)
                {
                    return true;
                }
            }

            public void Dispose()
            {
                Client.Close();
            }
        }

        [Fact]
        public void AConnectingTerminalIsTakenFromThePoolListedAndGivenAnIni()
        {
            // Checks that the terminal is listed under its address key, and that its ini carries
            // DelegateCommunication and the link's port from Setting.
            Run();
            using (var terminal = new FakeTerminal())
            {
                var added = Added(terminal);

                Assert.Same(added, TcpServerSocket.Instance.TerminalList[terminal.Key]);
                Assert.Equal(1, added.Converter.BaxiCtrl.DelegateCommunication);
                Assert.Contains("DelegateCommunication=1", IniLines(terminal.Key + "_baxi.ini"));
                Assert.Contains("SocketListenerPort=" + Setting.BaxiCorePort, IniLines(terminal.Key + "_baxi.ini"));
            }
        }

        [Fact]
        public void TheTerminalNamesItselfAndItsLibraryAnswersReady()
        {
            Run();
            using (var terminal = new FakeTerminal())
            {
                var added = Added(terminal);
                var output = new ConcurrentQueue<XmlDocument>();
                added.Converter.OnOutput += (converter, xml, broadcast) => output.Enqueue(xml);

                // This first frame must produce no id and no output. The 200 ms pause gives the
                // link time to act on it before the empty checks.
                terminal.Send(0x63, "2002003abc");
                Thread.Sleep(200);
                Assert.Empty(_ids);
                Assert.Empty(output);

                // This frame names the terminal. The id callback then fires exactly once, and a
                // single output carries Dfs13TerminalReady under the new TerminalID.
                terminal.Send(0x63, "1001008TERM0002");

                Until(() => output.Any());
                Assert.Equal("TERM0002", added.TerminalId);
                Assert.Equal(new[] { "TERM0002" }, _ids);
                Assert.NotNull(output.Single().SelectSingleNode("/NetsResponse/Dfs13TerminalReady"));
                Assert.Equal("TERM0002", XmlUtils.GetNodeValue(output.Single(), "/NetsResponse/MessageHeader/@TerminalID"));
            }
        }

        [Fact]
        public void MessagesForTheTerminalArriveFramedByAddressAndById()
        {
            Run();
            using (var terminal = new FakeTerminal())
            {
                var added = Added(terminal);
                var output = new ConcurrentQueue<XmlDocument>();
                added.Converter.OnOutput += (converter, xml, broadcast) => output.Enqueue(xml);

                // Before the terminal names itself the link addresses it by its address key; Open
                // reaches it as the frame "O".
                added.Converter.Input(Request("BaxiCore", terminal.Key, "<Open/>"));
                Assert.Equal("O", terminal.Read());

                terminal.Send(0x63, "1001008TERM0003");
                Until(() => output.Any());
                // After naming, the same converter takes requests addressed by the terminal id.
                added.Converter.Input(Request("ECR1", "TERM0003", "<Dfs13TransferAmount><TransactionType>48</TransactionType><Amount1>12500</Amount1></Dfs13TransferAmount>"));
                string transfer = terminal.Read();

                Assert.StartsWith("A", transfer);
                // The transfer body is one setting per line, split on '\n', and one line must be
                // exactly "Amount1=12500".
                Assert.Contains("Amount1=12500", transfer.Split('\n'));
                // Only the given count of bytes is framed: three bytes here, so the trailing zeros
                // never reach the terminal.
                BaxiCore.Instance.SendMessageToTerminalDelegate("TERM0003", Encoding.UTF8.GetBytes("Sok\0\0"), 3);
                Assert.Equal("Sok", terminal.Read());
                // IsOpenDelegate is true for the id of a connected terminal and false for an
                // unknown id.
                Assert.True(BaxiCore.Instance.IsOpenDelegate("TERM0003"));
                Assert.False(BaxiCore.Instance.IsOpenDelegate("TERM9999"));
            }
        }

        [Fact]
        public void WithoutIdWithinTheHandshakeTimeoutTheTerminalIsDroppedAndItsSlotServesTheNext()
        {
            // Set before Run so the worker takes the one-second handshake limit.
            Setting.HandShakeTimeout = 1000;
            Run();
            using (var first = new FakeTerminal())
            {
                Added(first);
                using (var second = new FakeTerminal())
                {
                    // The pool's only slot is held by the first terminal, so the second is closed
                    // at once.
                    Assert.True(second.IsClosedByTheLink());
                }

                // After one second without an id the first terminal is closed, reported with an
                // empty id, and its ini deleted.
                Assert.True(first.IsClosedByTheLink());
                Until(() => _removed.Contains(first.Key + "/"));
                Assert.False(File.Exists(Path.Combine(IniFolder, first.Key + "_baxi.ini")));
            }
            // Gives the link a moment after the drop before the next terminal connects.
            Thread.Sleep(100);
            using (var next = new FakeTerminal())
            {
                Added(next);
            }
        }

        [Fact]
        public void AReadOfADroppedConnectionThatEndsLateLeavesTheSlotToTheNextTerminalAndThePoolSound()
        {
            Setting.HandShakeTimeout = 1000;
            Run();
            IAutoConnectedTerminal slot;
            IAsyncResult lateRead;
            using (var first = new FakeTerminal())
            {
                slot = Added(first);
                // A read posted on the first connection, as the terminal posts its reads; its end is
                // handed to the terminal below, after the drop, in the order that timing may give.
                lateRead = slot.Socket.BeginReceive(new byte[1], 0, 1, SocketFlags.None, null, new SocketConnectionInfo { Buffer = new byte[1], Socket = slot.Socket });
                Assert.True(first.IsClosedByTheLink());
                // Waits until the link has let go of the dropped socket.
                Until(() => slot.Socket == null);
            }
            // The disconnect a read failing late asks for, with the slot back in the pool.
            slot.RemoveSocketConnection(slot);

            using (var next = new FakeTerminal())
            {
                // With a pool of one, the next terminal gets the very same slot object.
                Assert.Same(slot, Added(next));
                // Ends the stale read on the slot now serving the next terminal; the id report and
                // pool checks below show the late end left both intact.
                typeof(AutoTerminal).GetMethod("ReceiveCallBack", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(slot, new object[] { lateRead });

                next.Send(0x63, "1001008TERM0009");
                Until(() => _ids.Contains("TERM0009"));
                // The pool of one holds the slot once: with the next terminal in it, another is refused.
                using (var other = new FakeTerminal())
                {
                    Assert.True(other.IsClosedByTheLink());
                }
                Assert.Same(slot, TcpServerSocket.Instance.TerminalList[next.Key]);
            }

            // And the link stops, as the service does on SIGTERM.
            _running = false;
            // Stopping runs on a background thread joined with a 10-second limit, so a hang fails
            // the test instead of blocking the run.
            var stop = new Thread(_worker.StopListening) { IsBackground = true };
            stop.Start();
            Assert.True(stop.Join(10000), "the link does not stop");
        }

        [Fact]
        public void SilencePastTheLinkTimeoutDropsTheTerminalAndKeepsItsIniAsBackup()
        {
            // Set before Run so the worker uses a 500 ms silence limit.
            Setting.LinkTimeout = 500;
            Run();
            using (var terminal = new FakeTerminal())
            {
                Added(terminal);
                terminal.Send(0x63, "1001008TERM0005");
                Until(() => _ids.Any());
                // Four keep-alives 300 ms apart span 1.2 seconds, well past the limit, yet each
                // keeps the link up; nothing may be removed yet.
                for (int i = 0; i < 4; i++)
                {
                    Thread.Sleep(300);
                    // Two zero bytes form an empty frame, and the link answers with the same two
                    // bytes.
                    terminal.Send(new byte[2]);
                    Assert.Equal(new byte[2], terminal.Receive(2));
                }
                Assert.Empty(_removed);

                // With no more traffic the limit passes and the link closes the connection.
                Assert.True(terminal.IsClosedByTheLink());
                Until(() => _removed.Contains(terminal.Key + "/TERM0005"));
                // The renamed ini is kept as a backup named from the dashed address and the id.
                Assert.Contains("DelegateCommunication=1", IniLines("backup_127-0-0-1_TERM0005_baxi.ini"));
                Assert.False(File.Exists(Path.Combine(IniFolder, "TERM0005_baxi.ini")));
            }
        }

        [Fact]
        public void StopListeningClosesTheTerminalsAndEndsTheWorker()
        {
            Run();
            using (var terminal = new FakeTerminal())
            {
                Added(terminal);

                _worker.StopListening();
                _running = false;

                Assert.True(terminal.IsClosedByTheLink());
                // After StopListening the port refuses new connections.
                Assert.Throws<SocketException>(() => new TcpClient().Connect(IPAddress.Loopback, Setting.BaxiCorePort));
            }
        }

        [Fact]
        public void WithTlsATerminalWithAValidCertificateIsHeardAndWithoutTheServerCertificateOrOnAPortInUseListeningFails()
        {
            TcpServerSocket.Instance.Init(new IPEndPoint(IPAddress.Loopback, Setting.BaxiCorePort), true, (client, toAdd) => { }, 0, 5000, 100, 1, 5000);
            Assert.False(TcpServerSocket.Instance.StartListening());
            TcpServerSocket.Instance.StopListening();
            // Holds the port so the link's bind fails.
            var taken = new TcpListener(IPAddress.Loopback, Setting.BaxiCorePort);
            taken.Start();
            TcpServerSocket.Instance.Init(new IPEndPoint(IPAddress.Loopback, Setting.BaxiCorePort), false, (client, toAdd) => { }, 0, 5000, 100, 1, 5000);
            Assert.False(TcpServerSocket.Instance.StartListening());
            TcpServerSocket.Instance.StopListening();
            taken.Stop();

            // One self-signed certificate, in the legacy PKCS#12 form Mono reads, serves both sides.
            // Mono checks a client's certificate only against the trust anchors of its TLS settings.
            string pfx = Path.Combine(Folder, "localhost.pfx");
            // The key and certificate get a random name in the temp folder; the key is deleted
            // once the pfx exists and the certificate in the finally block.
            string key = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            OpenSsl("req -x509 -newkey rsa:2048 -nodes -subj /CN=localhost -days 2 -keyout " + key + ".key -out " + key + ".crt");
            OpenSsl("pkcs12 -export -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1 -inkey " + key + ".key -in " + key + ".crt -out " + pfx + " -passout pass:<certificate-password>");
            File.Delete(key + ".key");
            // The same certificate is the client's certificate and, on Mono, its trust anchor.
            var certificate = new X509Certificate2(pfx, "<certificate-password>");
            // Type.GetType returns null outside Mono, and the ?. operators then skip the
            // trust-anchor steps.
            var tlsSettings = Type.GetType("Mono.Security.Interface.MonoTlsSettings, Mono.Security");
            var trustAnchors = tlsSettings?.GetProperty("TrustAnchors");
            trustAnchors?.SetValue(tlsSettings.GetProperty("DefaultSettings").GetValue(null), new X509CertificateCollection { certificate });
            try
            {
                Setting.EnableTls = 1;
                Run();
                using (var terminal = new FakeTerminal())
                {
                    // The client accepts any server certificate; the check under test is the
                    // link's check of the client certificate.
                    var tls = new SslStream(terminal.Stream, false, (sender, cert, chain, errors) => true);
                    tls.AuthenticateAsClient("localhost", new X509CertificateCollection { certificate }, SslProtocols.Tls12, false);
                    // Swapping the stream makes Send write through TLS.
                    terminal.Stream = tls;

                    terminal.Send(0x63, "1001008TERM0007");

                    Until(() => _ids.Contains("TERM0007"));
                }
            }
            finally
            {
                // Clears the trust anchors so later tests do not inherit them.
                trustAnchors?.SetValue(tlsSettings.GetProperty("DefaultSettings").GetValue(null), null);
                File.Delete(key + ".crt");
            }
        }

        private static void OpenSsl(string arguments)
        {
            // Reads stderr to the end before WaitForExit so a full pipe cannot stall the process,
            // then fails the test with that text on a nonzero exit code.
            using (var process = Process.Start(new ProcessStartInfo("openssl", arguments) { UseShellExecute = false, RedirectStandardError = true }))
            {
                string errors = process.StandardError.ReadToEnd();
                process.WaitForExit();
                Assert.True(process.ExitCode == 0, errors);
            }
        }
    }
}
