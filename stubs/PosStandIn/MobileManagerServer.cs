// STAND-IN for the POS's MobileManager interface (see CheckStore.cs): one request a TCP connection
// on 127.0.0.1:<port>. A frame is a 24-byte header of big-endian integers (F1F1F108, XML length
// + 16, 20000, 0, 1, XML length) and the XML: <Message ID=".." Direction="Request"> with Info,
// Data/User (check searches) or Data/Check (a Pay of FinancialStatus 2 is a loyalty payment). The
// answer, one frame in one write, is the same Message ID with Direction="Response", a Status
// whose Result 0 is success, and Data when it has something to say (nothing of a check it does not
// know).
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml.Linq;

namespace PosStandIn
{
    public class MobileManagerServer
    {
        private readonly CheckStore _store;
        private readonly TcpListener _listener;

        public MobileManagerServer(CheckStore store, int port)
        {
            _store = store;
            _listener = new TcpListener(IPAddress.Loopback, port);
        }

        public void Start()
        {
            _listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            _listener.Stop();
        }

        private void Serve()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = _listener.AcceptTcpClient();
                }
                catch (Exception)
                {
                    return;
                }
                ThreadPool.QueueUserWorkItem(_ => Talk(client));
            }
        }

        private void Talk(TcpClient client)
        {
            using (client)
            {
                try
                {
                    var stream = client.GetStream();
                    byte[] header = Read(stream, 24);
                    var request = XDocument.Parse(Encoding.UTF8.GetString(Read(stream, Int(header, 20)))).Root;
                    byte[] xml = Encoding.UTF8.GetBytes(Answer(request).ToString());
                    byte[] frame = new byte[24 + xml.Length];
                    int[] fields = { unchecked((int)0xF1F1F108), xml.Length + 16, 20000, 0, 1, xml.Length };
                    for (int i = 0; i < fields.Length; i++)
                    {
                        BitConverter.GetBytes(IPAddress.HostToNetworkOrder(fields[i])).CopyTo(frame, i * 4);
                    }
                    xml.CopyTo(frame, 24);
                    stream.Write(frame, 0, frame.Length);
                }
                catch (Exception e)
                {
                    Console.WriteLine("MobileManager: " + e.Message);
                }
            }
        }

        private static byte[] Read(NetworkStream stream, int count)
        {
            byte[] data = new byte[count];
            for (int read = 0, n; read < count; read += n)
            {
                if ((n = stream.Read(data, read, count - read)) == 0)
                {
                    throw new InvalidOperationException("Connection closed");
                }
            }
            return data;
        }

        private static int Int(byte[] data, int offset)
        {
            return IPAddress.NetworkToHostOrder(BitConverter.ToInt32(data, offset));
        }

        private static XElement Status(bool ok, string text)
        {
            return new XElement("Status", new XAttribute("Status", ok ? "OK" : "ERROR"), new XAttribute("Text", text ?? "OK"), new XAttribute("Result", ok ? 0 : 1));
        }

        private XElement Answer(XElement request)
        {
            var info = request.Element("Info");
            var data = request.Element("Data");
            var user = data?.Element("User");
            var asked = data?.Element("Check");
            string id = (string)asked?.Attribute("ChkID");
            string terminal = (string)info?.Attribute("Terminal");
            var check = id == null ? null : _store.Get(id);
            XElement status;
            var answer = new XElement("Data");
            switch ((string)request.Attribute("ID"))
            {
                case "Checks":
                    string order = (string)user.Attribute("SearchOrder");
                    var found = order == "CheckName" ? _store.ByName()
                        : order == "CheckNumber" ? new[] { _store.Get((string)user.Attribute("CheckIDNbr")) }.Where(c => c != null).ToList()
                        : _store.ByTable((string)user.Attribute("Table"));
                    status = Status(found.Any(), found.Any() ? null : "No checks");
                    answer.Add(found.Select(c => new XElement("Check", new XAttribute("ChkID", c.Id), new XAttribute("ReceiptNro", c.ReceiptNo ?? ""),
                        new XAttribute("Amount", c.AmountDue), new XAttribute("Text", c.Label), new XAttribute("CurrencyCode", c.Currency),
                        new XAttribute("TransactionType", c.AmountDue < 0 ? "1" : "0"))));
                    break;
                case "Lock":
                    status = Status(_store.Lock(id, terminal), "Check locked or unknown");
                    break;
                case "UnLock":
                    status = Status(_store.Unlock(id, terminal), "Check locked or unknown");
                    break;
                case "Pay":
                    int amount = int.Parse((string)asked.Attribute("Amount"));
                    var receipt = data.Elements("CustomerReceipt").Concat(data.Elements("ControlReceipt")).Elements("ReceiptLine").Select(x => x.Value);
                    string refusal = (string)asked.Attribute("FinancialStatus") == "2" ? _store.PayLoyalty(id, amount, receipt)
                        : _store.Pay(id, (string)asked.Attribute("CurrencyCode"), amount, (string)asked.Attribute("TransactionType") == "1",
                        (string)asked.Attribute("FreeSale") == "true", receipt);
                    if (refusal == null && (string)asked.Attribute("UnLock") == "true")
                    {
                        _store.Unlock(id, terminal);
                    }
                    status = Status(refusal == null, refusal);
                    answer.Add(_store.Get(id) == null ? null : new XElement("Check", new XAttribute("ChkID", id), new XAttribute("AmountDue", _store.Get(id).AmountDue)));
                    break;
                case "Receipt":
                case "PreReceipt":
                    status = Status(check != null, "No such check");
                    if (check != null)
                    {
                        var lines = (string)request.Attribute("ID") == "Receipt" ? _store.Receipt(check) : _store.PreCheck(check);
                        answer.Add(lines.Select(l => new XElement("ReceiptLine", new XAttribute("Text", l))));
                    }
                    break;
                case "ChangeAmount":
                    var changed = _store.ChangeAmount(id, int.Parse((string)asked.Attribute("OriginalAmount")), (string)asked.Attribute("BAN"),
                        (string)asked.Attribute("BANExpiryDate"), (string)asked.Attribute("IssuerID"));
                    status = Status(changed != null, "No such check");
                    answer.Add(changed == null ? null : new XElement("Check", new XAttribute("ChkID", id), new XAttribute("NewAmount", changed.Item1), new XAttribute("InfoText", changed.Item2)));
                    break;
                case "Loyalty":
                    status = Status(check?.Ban != null, "No loyalty card on the check");
                    answer.Add(check == null ? null : new XElement("Check", new XAttribute("ChkID", id), new XAttribute("IssuerID", check.BanIssuer ?? ""), new XAttribute("BAN", check.Ban ?? ""),
                        new XAttribute("BANExpiryDate", check.BanExpiryDate ?? ""), new XAttribute("LoyaltyAmount", check.LoyaltyAmount)));
                    break;
                default:
                    status = Status(false, "Unknown message");
                    break;
            }
            return new XElement("Message", new XAttribute("ID", (string)request.Attribute("ID")), new XAttribute("Direction", "Response"),
                new XAttribute("Sender", "PosStandIn"), status, info, answer.HasElements ? answer : null);
        }
    }
}
