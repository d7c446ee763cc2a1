using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Xml;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PosStandIn;
using RenbeDor;
using RenbeDor.Interfaces;
using RenbeDor.Models;

namespace ValnoLio.Tests
{
    /// <summary>
    /// One terminal playing pay at table against the POS stand-in: a TerminalWorker made from a
    /// shipped script whose Driver.Settings point at the stand-in's ports, subscribed to the
    /// message handler as OnePayAtTable subscribes its workers. The terminal's replies go in as the
    /// NetsResponse XML the agent hands on; what the worker sends to the terminal is kept in Sent.
    /// A registered flow has the worker OnePayAtTable makes from its MobileManager script instead.
    /// </summary>
    internal sealed class PayAtTableFlow : IDisposable
    {
        internal const string Terminal = "30000001";
        internal const string Cashier = "42";

        internal static readonly string OutputDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

        internal readonly Pos Pos;
        internal readonly TerminalWorker Worker;
        internal readonly List<XmlDocument> Sent = new List<XmlDocument>();

        internal PayAtTableFlow(string scriptFile = "payattable_default.json", string currency = "978", Action<Script> edit = null, bool registered = false)
        {
            OnePayAtTable.FilePath = OnePayAtTable.FilePath ?? Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "ValnoLio.Tests")).FullName;
            int opiPort = Loopback.FreePort(), mobileManagerPort = Loopback.FreePort();
            Pos = new Pos(Path.Combine(OutputDir, "checks.xml"), opiPort, mobileManagerPort);
            var script = JsonConvert.DeserializeObject<Script>(File.ReadAllText(Path.Combine(OutputDir, "Scripts", scriptFile)));
            script.Driver.Settings["Url"] = "http://127.0.0.1:" + opiPort + "/";
            script.Driver.Settings["Port"] = mobileManagerPort.ToString();
            edit?.Invoke(script);
            Handler.OnSendToCynolia += Collect;
            if (registered)
            {
                var settings = ((IList<Script>)typeof(OnePayAtTable).GetField("_scripts", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(OnePayAtTable.Instance))[0].Driver.Settings;
                string port = settings["Port"];
                settings["Port"] = mobileManagerPort.ToString();
                Handler.AddTerminal(Terminal, currency, "en");
                settings["Port"] = port;
                Worker = (TerminalWorker)OnePayAtTable.Instance.TerminalWorkers.Single(w => w.TerminalId == Terminal);
                return;
            }
            Worker = new TerminalWorker(Terminal, currency, "en", script, OnePayAtTable.Instance.LoggingService);
            Handler.OnSendToEcr += Worker.ReceiveFromCynolia;
        }

        internal static IOnePayAtTableMessageHandler Handler => OnePayAtTable.Instance.MessageHandler;

        public void Dispose()
        {
            Handler.RemoveTerminal(Terminal);
            Worker.Dispose();
            Handler.OnSendToCynolia -= Collect;
            Pos.Dispose();
        }

        private void Collect(object sender, AgentEventArgs e)
        {
            lock (Sent)
            {
                if (e.TerminalId == Terminal)
                {
                    Sent.Add(e.Xml);
                }
            }
        }

        /// <summary>
        /// A message of a terminal as the agent hands it to pay at table; the id is also in the
        /// header, which the workers read when the event carries none.
        /// </summary>
        internal static void FromTerminal(string terminalId, string body, bool idInArgs = true)
        {
            var xml = new XmlDocument();
            xml.LoadXml("<NetsResponse><MessageHeader ECRID=\"OnePayAtTable\" TerminalID=\"" + terminalId + "\"/>" + body + "</NetsResponse>");
            Handler.SendToEcr(new AgentEventArgs { TerminalId = idInArgs ? terminalId : null, Xml = xml });
        }

        /// <summary>
        /// The terminal's JSON reply to a screen of the given type and action, with its results.
        /// </summary>
        internal static string Reply(int type, int action, string results)
        {
            return "<Dfs13JsonReceived><Data>{\"da\":{\"ver\":\"1.0\",\"type\":" + type + ",\"action\":" + action
                + ",\"t2ra\":{\"ver\":\"1.0\",\"results\":[" + results + "]}}}</Data></Dfs13JsonReceived>";
        }

        internal static string Result(int id, object value)
        {
            return "{\"id\":" + id + ",\"value\":\"" + value + "\"}";
        }

        internal void Send(string body)
        {
            FromTerminal(Terminal, body);
        }

        /// <summary>
        /// Option n (from 1) of the idle screen.
        /// </summary>
        internal void ChooseOnIdle(int n)
        {
            Send(Reply(999, 999, Result(999, n)));
        }

        /// <summary>
        /// Option n (from 1) of the menu or list on the screen.
        /// </summary>
        internal void Choose(int n)
        {
            Send(Reply(999, 998, Result(1, n)));
        }

        /// <summary>
        /// The Cancel key on a menu: a reply without results.
        /// </summary>
        internal void CancelMenu()
        {
            Send(Reply(999, 998, ""));
        }

        /// <summary>
        /// What was typed on the input screen of a query, or the key pressed on its message screen.
        /// </summary>
        internal void Enter(int queryId, object value)
        {
            Send(Reply(998, 3, Result(queryId, value)));
        }

        internal void LocalMode(int result, string fields = "")
        {
            Send("<Dfs13LocalMode><Result>" + result + "</Result>" + fields + "</Dfs13LocalMode>");
        }

        internal void PrintText(string text)
        {
            Send("<Dfs13PrintText><Text>" + text + "</Text></Dfs13PrintText>");
        }

        internal void Ready()
        {
            Send("<Dfs13TerminalReady/>");
        }

        /// <summary>
        /// The card taken out of the reader: the local-mode result 2, then the ready message.
        /// </summary>
        internal void RemoveCard()
        {
            LocalMode(2);
            Ready();
        }

        /// <summary>
        /// Logs the cashier in from the idle screen; the cashier menu follows.
        /// </summary>
        internal void LogIn(string cashier = Cashier)
        {
            ChooseOnIdle(1);
            Enter(51, cashier);
        }

        /// <summary>
        /// The text at a path under NetsRequest of the last message sent: "InitPayAtTable/Title".
        /// </summary>
        internal string Last(string path)
        {
            return Sent.Last().SelectSingleNode("NetsRequest/" + path)?.InnerText;
        }

        /// <summary>
        /// The text at a path under NetsRequest of a message the worker sends on a thread of its
        /// own, once sent (within 5 s).
        /// </summary>
        internal string Await(string path)
        {
            for (int i = 0; i < 50; i++)
            {
                lock (Sent)
                {
                    var node = Sent.Select(x => x.SelectSingleNode("NetsRequest/" + path)).LastOrDefault(x => x != null);
                    if (node != null)
                    {
                        return node.InnerText;
                    }
                }
                Thread.Sleep(100);
            }
            return null;
        }

        /// <summary>
        /// The JSON of the last Dfs13SendJson sent.
        /// </summary>
        internal JObject Json => JObject.Parse(Last("Dfs13SendJson/Data"));

        /// <summary>
        /// The query of the screen last sent: its id, title, options, ...
        /// </summary>
        internal JToken Query => Json["da"]["ra2t"]["query"][0];

        internal string[] Options => Query["options"].ToObject<string[]>();

        internal string[] Printed => Json["printmsg"]["rows"].Select(r => (string)r["data"]).ToArray();

        /// <summary>
        /// Whether another terminal can lock the check now, i.e. this one does not hold it.
        /// </summary>
        internal bool IsFree(string checkId)
        {
            return Worker.PosClient.LockCheck(Cashier, "0", "39999999", checkId) && Worker.PosClient.UnlockCheck(Cashier, "0", "39999999", checkId);
        }
    }
}
