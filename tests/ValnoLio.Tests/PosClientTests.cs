/*
 * Exercises the two IPosClient implementations directly against a Pos server that each test
 * instance starts on free loopback ports. The constructor starts the server from checks.xml and
 * makes each client from a script whose driver setting points at one port, through a new
 * TerminalWorker. Dispose stops the server, and xUnit builds a new instance for each test, so
 * every test starts from the checks in checks.xml. The tests cover sessions, lookups, locks, part
 * payments, receipts, discounts, loyalty, a reply split in two, an XML declaration and behaviour
 * once the server is gone.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using PosStandIn;
using RenbeDor;
using RenbeDor.Interfaces;
using RenbeDor.Models;
using RenbeDor.Models.Messages;
using Xunit;

namespace ValnoLio.Tests
{
    /// <summary>
    /// The two POS clients against the running POS stand-in, each made by a terminal worker from a
    /// shipped script whose Driver.Settings are pointed at the stand-in's ports.
    /// </summary>
    public class PosClientTests : IDisposable
    {
        /// <summary>
        /// Every request is made for this terminal and cashier, except where a second terminal id
        /// tests locking.
        /// </summary>
        private const string Terminal = "20000001";
        private const string Cashier = "42";

        /// <summary>
        /// Scripts and checks.xml are read from the folder of the test assembly.
        /// </summary>
        private static readonly string OutputDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

        private readonly Pos _pos;
        private readonly int _mobileManagerPort;
        private readonly IPosClient _opi;
        private readonly IPosClient _mobileManager;

        public PosClientTests()
        {
            // FilePath is set only when no earlier test has set it, to a temp folder that
            // Directory.CreateDirectory makes if it is missing.
            OnePayAtTable.FilePath = OnePayAtTable.FilePath ?? Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "ValnoLio.Tests")).FullName;
            // Each instance takes two free ports so the OPI and MobileManager endpoints do not
            // collide.
            int opiPort = Loopback.FreePort();
            _mobileManagerPort = Loopback.FreePort();
            _pos = new Pos(Path.Combine(OutputDir, "checks.xml"), opiPort, _mobileManagerPort);
            // The OPI client is given a URL, while the MobileManager client below is given only a
            // port.
            _opi = Client("payattable_opi.json", "Url", "http://127.0.0.1:" + opiPort + "/");
            _mobileManager = Client("payattable_default.json", "Port", _mobileManagerPort.ToString());
        }

        public void Dispose()
        {
            _pos.Dispose();
        }

        private static IPosClient Client(string scriptFile, string setting, string value)
        {
            var script = JsonConvert.DeserializeObject<Script>(File.ReadAllText(Path.Combine(OutputDir, "Scripts", scriptFile)));
            script.Driver.Settings[setting] = value;
            // The worker is made with currency 978 and language en; only its PosClient is kept.
            return new TerminalWorker(Terminal, "978", "en", script, OnePayAtTable.Instance.LoggingService).PosClient;
        }

        private static string[] Lines(PrintMsg print)
        {
            // Flattens a print message to the text of its rows, in order, for Contains checks.
            return print.PM.Rows.Cast<Rows>().Select(r => r.data).ToArray();
        }

        [Fact]
        public void OpiClientFindsChecksAndPaysThemInParts()
        {
            var login = _opi.Login(Cashier, Terminal);
            Assert.Equal("00", login.RespCode);
            // The OPI calls that follow pass this session id; the MobileManager ones pass null.
            string session = login.SessionId;

            var atTable = _opi.GetCheckByTableNumber(Cashier, "0", 7, Terminal, "978", null, session);
            Assert.Equal(new[] { "1001", "1002" }, atTable.Select(c => c.Id));
            Assert.Contains("Olsen", atTable[1].PrintData);
            var check = _opi.GetCheckById(Cashier, "0", Terminal, "978", "1003", session);
            Assert.Equal("2200", check.PaymentDue);
            Assert.Contains("Due 22.00", Lines(_opi.GetPreCheck(Cashier, "0", Terminal, "1003", session)));

            var card = new LocalMode { TotalAmount = "1000", StanAuth = "123456789012", TCC = "C1", CVM = "1", SiteID = "4711", TruncatedPAN = "************1234", IssuerID = "3" };
            // 2200 - 1000 = 1200 left due on check 1003.
            var part = _opi.Pay(Cashier, "0", Terminal, "978", "1003", "1000", "", "", "01", "1", session, card, "5003", 1);
            Assert.True(part.Success);
            Assert.Equal(1200, part.AmountDue);
            // The receipt line carries the payment's time as the client sent it.
            string paid = part.PrintData.Split('#').Single(l => l.StartsWith("Paid 10.00 "));
            Assert.True(Math.Abs((DateTime.Parse(paid.Substring(11)) - DateTime.Now).TotalMinutes) < 5, paid);

            // The rest, 1200, is paid through the overload without card details, leaving 0 due.
            var rest = _opi.Pay(Cashier, "0", Terminal, "978", "1003", "1200", "", "", "01", "1", null, session, "05", "5003", 2);
            Assert.True(rest.Success);
            Assert.Equal(0, rest.AmountDue);

            Assert.Equal("00", _opi.Disconnect(Cashier, Terminal, session).RespCode);
            // After Disconnect the session no longer finds checks, so the lookup gives null.
            Assert.Null(_opi.GetCheckById(Cashier, "0", Terminal, "978", "1001", session));
        }

        [Fact]
        public void MobileManagerClientFindsLocksPaysAndDiscountsChecks()
        {
            Assert.Equal(new[] { "1001", "1002", "1003", "1004" }, _mobileManager.GetChecksByTable(Cashier, "0", Terminal, "978").Select(c => c.Id));
            Assert.Equal(new[] { "Berg", "Hansen", "Olsen" }, _mobileManager.GetChecksByName(Cashier, "0", Terminal, "978", null).Select(c => c.Text));
            Assert.Equal(new[] { "1001", "1002" }, _mobileManager.GetCheckByTableNumber(Cashier, "0", 7, Terminal, "978", null, null).Select(c => c.Id));
            // Check 1004 is a refund, so its due is negative: -4000.
            var refund = _mobileManager.GetCheckById(Cashier, "0", Terminal, "978", "1004", null);
            Assert.Equal("Refund", refund.TransactionType);
            Assert.Equal("-4000", refund.PaymentDue);

            // A check locked by one terminal cannot be locked by another until it is unlocked.
            Assert.True(_mobileManager.LockCheck(Cashier, "0", Terminal, "1002"));
            // While terminal 20000001 holds 1002, terminal 20000002 cannot lock it; after the
            // unlock it can.
            Assert.False(_mobileManager.LockCheck(Cashier, "0", "20000002", "1002"));
            Assert.True(_mobileManager.UnlockCheck(Cashier, "0", Terminal, "1002"));
            Assert.True(_mobileManager.LockCheck(Cashier, "0", "20000002", "1002"));

            // 4800 - 1800 = 3000 left due, printed as "Due 30.00".
            var paid = _mobileManager.Pay(Cashier, "0", "20000002", "978", "1002", "1800", "VISA\nAPPROVED\nTakk for besøket", "MERCHANT COPY", "01", "1", null, null, "5002", 1);
            Assert.True(paid.Success);
            Assert.Equal(3000, paid.AmountDue);
            var receipt = Lines(_mobileManager.GetECRReceipt(Cashier, "0", Terminal, "1002", null));
            Assert.Contains("APPROVED", receipt);
            Assert.Contains("Takk for besøket", receipt);
            Assert.Contains("Due 30.00", receipt);
            // The pre-check shows the due but not the terminal's receipt text, which only the ECR
            // receipt carries.
            var preCheck = Lines(_mobileManager.GetPreCheck(Cashier, "0", Terminal, "1002"));
            Assert.Contains("Due 30.00", preCheck);
            Assert.DoesNotContain("APPROVED", preCheck);

            var card = new CardInfoMessageDefinition { pan = "431870******7730", issid = "3", loyaltyinfo2 = new Loyaltyinfo { mid = "60040706224950400" } };
            // 12500 lowered by 500 to 12000; the loyalty request then returns the card's mid as
            // BAN with that 500.
            var changed = _mobileManager.ChangeAmount(Cashier, "0", Terminal, "978", "1001", "12500", card);
            Assert.True(changed.Success);
            Assert.Equal(12000, changed.NewAmount);
            Assert.Equal("DISCOUNT 5.00", changed.InfoText);
            var loyalty = _mobileManager.LoyaltyRequest(Cashier, "0", Terminal, "1001");
            Assert.True(loyalty.Success);
            Assert.Equal("60040706224950400", loyalty.BAN);
            Assert.Equal(500, loyalty.LoyaltyAmount);

            Assert.Equal("00", _mobileManager.Disconnect(Cashier, Terminal, null).RespCode);
        }

        [Fact]
        public void OpiClientPaysWithoutCardDetailsAndAnswersAPaymentOfAnUnknownCheck()
        {
            string session = _opi.Login(Cashier, Terminal).SessionId;

            // The null is cast so the call binds to the overload taking a LocalMode.
            var paid = _opi.Pay(Cashier, "0", Terminal, "978", "1003", "1000", "", "", "01", "1", session, (LocalMode)null, "5003", 1);
            Assert.True(paid.Success);
            Assert.Equal(1200, paid.AmountDue);

            // The POS gives no amount due for a check it does not know.
            var card = new LocalMode { TotalAmount = "1000", StanAuth = "123456789012", TCC = "C1", CVM = "1", SiteID = "4711", TruncatedPAN = "************1234", IssuerID = "3" };
            var unknown = _opi.Pay(Cashier, "0", Terminal, "978", "9999", "1000", "", "", "01", "1", session, card, "5003", 1);
            Assert.Equal("01", unknown.RespCode);
            // The reply for unknown check 9999 has response code "01" and an amount due of 0.
            Assert.Equal(0, unknown.AmountDue);
            Assert.False(_opi.Pay(Cashier, "0", Terminal, "978", "9999", "1000", "", "", "01", "1", null, session, "05", "5003", 1).Success);
        }

        [Fact]
        public void MobileManagerClientAnswersRequestsOnAnUnknownCheck()
        {
            var card = new CardInfoMessageDefinition { pan = "431870******7730", issid = "3", loyaltyinfo2 = new Loyaltyinfo { mid = "60040706224950400" } };
            Assert.False(_mobileManager.Pay(Cashier, "0", Terminal, "978", "9999", "100", "", "", "01", "1", null, null, "5001", 1).Success);
            Assert.False(_mobileManager.ChangeAmount(Cashier, "0", Terminal, "978", "9999", "100", card).Success);
            Assert.Null(_mobileManager.LoyaltyRequest(Cashier, "0", Terminal, "9999").BAN);
            Assert.Null(_mobileManager.GetPreCheck(Cashier, "0", Terminal, "9999"));
        }

        [Fact]
        public void MobileManagerClientReadsAReplyThatComesInParts()
        {
            // A relay to the stand-in hands its reply on in two parts, as a network may.
            var relay = new TcpListener(IPAddress.Loopback, 0);
            relay.Start();
            var relaying = Task.Run(() =>
            {
                using (var client = relay.AcceptTcpClient())
                using (var pos = new TcpClient("127.0.0.1", _mobileManagerPort))
                {
                    byte[] request = new byte[4096];
                    // The relay forwards the bytes of one read of the request to the server.
                    pos.GetStream().Write(request, 0, client.GetStream().Read(request, 0, request.Length));
                    var reply = new MemoryStream();
                    // CopyTo reads until the server closes the connection, so the whole reply is
                    // held before any of it is sent on.
                    pos.GetStream().CopyTo(reply);
                    // The first 100 bytes, a 200 ms pause, then the rest: the client must join
                    // both parts to read the pre-check.
                    client.GetStream().Write(reply.ToArray(), 0, 100);
                    Thread.Sleep(200);
                    client.GetStream().Write(reply.ToArray(), 100, (int)reply.Length - 100);
                }
            });

            var mobileManager = Client("payattable_default.json", "Port", ((IPEndPoint)relay.LocalEndpoint).Port.ToString());
            Assert.Contains("Due 22.00", Lines(mobileManager.GetPreCheck(Cashier, "0", Terminal, "1003")));
            relaying.Wait();
            relay.Stop();
        }

        [Fact]
        public void XmlSerializedWithAByteOrderMarkEncodingStartsWithItsDeclaration()
        {
            // SerializeToXml is non-public, so it is found through reflection by its exact
            // parameter types (object, Encoding).
            var serialize = typeof(OnePayAtTable).Assembly.GetType("RenbeDor.Common.Util").GetMethod("SerializeToXml", BindingFlags.Static | BindingFlags.NonPublic, null, new[] { typeof(object), typeof(Encoding) }, null);

            // The ordinal comparison requires the declaration exactly, with encoding written as
            // lowercase utf-8.
            Assert.StartsWith("<?xml version=\"1.0\" encoding=\"utf-8\"?>", (string)serialize.Invoke(null, new object[] { new LocalMode(), Encoding.UTF8 }), StringComparison.Ordinal);
        }

        [Fact]
        public void WithoutTheServerTheClientsReportNoConnectionAndNoData()
        {
            // The server is stopped first, so each call below finds nothing listening.
            _pos.Dispose();

            // Without a server the clients return null rather than throwing, and IsServerConnected
            // turns false.
            Assert.Null(_opi.Login(Cashier, Terminal));
            Assert.False(_opi.IsServerConnected);
            Assert.Null(_opi.GetPreCheck(Cashier, "0", Terminal, "1003"));

            Assert.Null(_mobileManager.GetChecksByTable(Cashier, "0", Terminal, "978"));
            Assert.False(_mobileManager.IsServerConnected);
            Assert.Null(_mobileManager.ChangeAmount(Cashier, "0", Terminal, "978", "1001", "12500", new CardInfoMessageDefinition { loyaltyinfo2 = new Loyaltyinfo() }));
            Assert.Null(_mobileManager.Pay(Cashier, "0", Terminal, "978", "1001", "100", "", "", "01", "1", null, null, "5001", 1));
        }
    }
}
