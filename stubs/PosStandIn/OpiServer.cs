// STAND-IN for the POS's OPI interface (see CheckStore.cs): XML requests posted over HTTP to one
// URL, http://127.0.0.1:<port>/, each answered by the response of the same name. Login of a
// cashier of the checks file opens a session that the other requests must carry; PrintData is
// print lines joined with '#'; amounts are minor units; RespCode "00" is success, "15" a currency
// that is not the check's.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml.Linq;

namespace PosStandIn
{
    public class OpiServer
    {
        private readonly CheckStore _store;
        private readonly HttpListener _listener = new HttpListener();
        private readonly ConcurrentDictionary<string, string> _sessions = new ConcurrentDictionary<string, string>();

        public OpiServer(CheckStore store, int port)
        {
            _store = store;
            _listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        }

        public void Start()
        {
            _listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            _listener.Close();
        }

        private void Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = _listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                try
                {
                    string body = new StreamReader(context.Request.InputStream, Encoding.GetEncoding("ISO-8859-1")).ReadToEnd();
                    byte[] reply = Encoding.UTF8.GetBytes(Answer(XDocument.Parse(body).Root).ToString());
                    context.Response.ContentType = "text/xml; charset=utf-8";
                    context.Response.OutputStream.Write(reply, 0, reply.Length);
                }
                catch (Exception e)
                {
                    Console.WriteLine("OPI: " + e.Message);
                    context.Response.StatusCode = 400;
                }
                context.Response.Close();
            }
        }

        private static XElement Response(string name, string code, string text, params object[] content)
        {
            return new XElement(name, new XElement("RespCode", code), new XElement("RespText", text), content);
        }

        private XElement Answer(XElement request)
        {
            string V(string name) => (string)request.Element(name);
            bool loggedIn = V("SessionID") != null && _sessions.ContainsKey(V("SessionID"));
            switch (request.Name.LocalName)
            {
                case "LoginRequest":
                    if (!_store.IsCashier(V("UserID")))
                    {
                        return Response("LoginResponse", "01", "Unknown user");
                    }
                    string session = Guid.NewGuid().ToString("N");
                    _sessions[session] = V("UserID");
                    return Response("LoginResponse", "00", "OK", new XElement("SessionID", session));
                case "DisconnectRequest":
                    return _sessions.TryRemove(V("SessionID") ?? "", out _)
                        ? Response("DisconnectResponse", "00", "OK")
                        : Response("DisconnectResponse", "01", "No such session");
                case "GetCheckInfoRequest":
                    if (!loggedIn)
                    {
                        return Response("GetCheckInfoResponse", "02", "Not logged in");
                    }
                    var checks = V("CheckNum") != null ? new[] { _store.Get(V("CheckNum")) }.Where(c => c != null).ToList() : _store.ByTable(V("TableNo"));
                    return Response("GetCheckInfoResponse", checks.Any() ? "00" : "01", checks.Any() ? "OK" : "No checks",
                        checks.Select(c => new XElement("CheckInfo",
                            new XElement("CheckNum", c.Id),
                            new XElement("PaymentDue", c.AmountDue),
                            new XElement("PrintData", string.Join("#", _store.PreCheck(c))),
                            new XElement("CheckEmp", _sessions[V("SessionID")]),
                            new XElement("OtherInfo", c.Label))));
                case "PostPaymentRequest":
                    return Pay(request, loggedIn);
                default:
                    throw new InvalidDataException("Unknown request " + request.Name);
            }
        }

        /// <summary>
        /// TransType "01" is a purchase, any other a return. The receipt line names the amount and
        /// the payment's time as the request gives it. A check it does not know has no PaymentDue.
        /// </summary>
        private XElement Pay(XElement request, bool loggedIn)
        {
            string V(string name) => (string)request.Element(name);
            if (!loggedIn)
            {
                return Response("PostPaymentResponse", "02", "Not logged in", new XElement("PaymentDue", 0));
            }
            int amount = int.Parse(V("TransAmount"));
            bool isReturn = V("TransType") != "01";
            string paid = (isReturn ? "Returned " : "Paid ") + CheckStore.Money(amount) + " "
                + DateTimeOffset.Parse(V("TransDateTime")).ToString("yyyy-MM-dd HH:mm");
            string refusal = _store.Pay(V("CheckNum"), V("TransCurrency"), amount, isReturn, false, new[] { paid });
            var check = _store.Get(V("CheckNum"));
            string code = refusal == null ? "00" : check != null && check.Currency != V("TransCurrency") ? "15" : "01";
            return Response("PostPaymentResponse", code, refusal ?? "OK",
                new XElement("PaymentDue", check?.AmountDue),
                new XElement("PrintData", check == null ? "" : string.Join("#", _store.Receipt(check))));
        }
    }
}
