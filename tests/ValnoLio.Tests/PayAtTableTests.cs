/*
 * Tests pay at table through the shared OnePayAtTable.Instance. Terminals are added and removed on
 * its message handler, terminal messages go in through FromTerminal, and every message the workers
 * send out is gathered in _sent together with its terminal id. The instance and its terminal table
 * are static, so Dispose unsubscribes and removes both test terminals after each test, and tests
 * that write to the database, the ini or the working folder undo those changes in finally. Other
 * tests call LoggingService, the payattable.ini settings and the optional-data database directly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using CyreNor;
using RenbeDor;
using RenbeDor.Models;
using RenbeDor.Models.PayAtTable;
using RenbeDor.PropertyHandler;
using Xunit;
using static ValnoLio.Tests.PayAtTableFlow;

namespace ValnoLio.Tests
{
    /// <summary>
    /// Pay at table as the agent joins it: terminals added, fed and removed through
    /// OnePayAtTable.Instance.MessageHandler, with the shipped script, Language.xml and ini.
    /// </summary>
    public class PayAtTableTests : IDisposable
    {
        private const string TerminalA = "10000001";
        private const string TerminalB = "10000002";

        /// <summary>
        /// Pairs of the terminal id taken from the event and the XML sent, in the order they were
        /// sent.
        /// </summary>
        private readonly List<Tuple<string, XmlDocument>> _sent = new List<Tuple<string, XmlDocument>>();

        public PayAtTableTests()
        {
            // FilePath is static and may already have been set by an earlier test; only when it is
            // unset is it pointed at a temp folder.
            if (OnePayAtTable.FilePath == null)
            {
                OnePayAtTable.FilePath = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "ValnoLio.Tests")).FullName;
            }
            Handler.OnSendToCynolia += Collect;
        }

        public void Dispose()
        {
            Handler.OnSendToCynolia -= Collect;
            // Most tests add only one of the two terminals, so removing one that was never added
            // must not throw.
            Handler.RemoveTerminal(TerminalA);
            Handler.RemoveTerminal(TerminalB);
        }

        private void Collect(object sender, AgentEventArgs e)
        {
            _sent.Add(Tuple.Create(e.TerminalId, e.Xml));
        }

        private static TerminalWorker Worker(string terminalId)
        {
            // SingleOrDefault gives null for a removed terminal and throws if two workers share an
            // id.
            return (TerminalWorker)OnePayAtTable.Instance.TerminalWorkers.SingleOrDefault(w => w.TerminalId == terminalId);
        }

        [Fact]
        public void AddedTerminalGetsTheIdleScreenInItsLanguage()
        {
            // The third argument is the language: with "no", the title and options below come from
            // the Norwegian texts.
            Handler.AddTerminal(TerminalA, "978", "no");

            // Adding a terminal sends exactly one message, its idle screen, and leaves Init as the
            // worker's last command.
            var sent = Assert.Single(_sent);
            Assert.Equal(TerminalA, sent.Item1);
            Assert.Equal(TerminalA, sent.Item2.SelectSingleNode("NetsRequest/MessageHeader/@TerminalID").Value);
            Assert.Equal("Betal ved bordet", sent.Item2.SelectSingleNode("NetsRequest/InitPayAtTable/Title").InnerText);
            Assert.Equal(new[] { "Logg inn", "Administrasjon" },
                sent.Item2.SelectNodes("NetsRequest/InitPayAtTable/Options/Option").Cast<XmlNode>().Select(x => x.InnerText));
            Assert.Equal("Init", Worker(TerminalA).LastExecutedCommand);
        }

        [Fact]
        public void MenuChoiceRunsTheChosenCommandOfThatTerminalOnly()
        {
            Handler.AddTerminal(TerminalA, "978", "no");
            Handler.AddTerminal(TerminalB, "978", "en");
            // The idle screens from both adds are cleared, so only the answer to the menu choice
            // is counted.
            _sent.Clear();

            // The terminal id is taken from the message header when the event carries none.
            FromTerminal(TerminalA, Reply(999, 999, Result(999, 2)), idInArgs: false);

            // Reply 999/999 with value 2 picks the second idle option, Administration, on terminal
            // A; terminal B stays on its idle screen.
            Assert.Equal("AdminMenu", Worker(TerminalA).LastExecutedCommand);
            Assert.Equal("Init", Worker(TerminalB).LastExecutedCommand);
            var sent = Assert.Single(_sent);
            Assert.Equal(TerminalA, sent.Item1);
            // The admin menu goes out as JSON inside Dfs13SendJson, not as an InitPayAtTable
            // message.
            string menu = sent.Item2.SelectSingleNode("NetsRequest/Dfs13SendJson/Data").InnerText;
            Assert.Contains("\"title\":\"Administrasjon\"", menu);
            Assert.Contains("\"options\":[\"Innstillinger\",\"Terminal\",\"Utskrift\"]", menu);
        }

        [Fact]
        public void CardRemovalAndTheCancelKeyLeadBackToTheIdleScreen()
        {
            Handler.AddTerminal(TerminalA, "978", "no");
            // The admin menu is opened first, so there is a session for the later ready message to
            // end.
            FromTerminal(TerminalA, Reply(999, 999, Result(999, 2)));
            _sent.Clear();

            // A ready message alone does nothing; after a card-removal result it ends the session.
            FromTerminal(TerminalA, "<Dfs13TerminalReady/>");
            Assert.Empty(_sent);
            FromTerminal(TerminalA, "<Dfs13LocalMode><Result>2</Result></Dfs13LocalMode>");
            FromTerminal(TerminalA, "<Dfs13TerminalReady/>");
            Assert.Equal("Init", Worker(TerminalA).LastExecutedCommand);
            Assert.NotNull(Assert.Single(_sent).Item2.SelectSingleNode("NetsRequest/InitPayAtTable"));

            // An empty menu reply is the Cancel key: on the idle screen it leaves pay at table.
            _sent.Clear();
            FromTerminal(TerminalA, Reply(999, 999, ""));
            // Leaving pay at table reaches the terminal as a Dfs13Administration request with
            // AdmCode 12603.
            Assert.Equal("12603", Assert.Single(_sent).Item2.SelectSingleNode("NetsRequest/Dfs13Administration/AdmCode").InnerText);
        }

        [Fact]
        public void RemovedTerminalLeavesItsLastPaidCheckInTheDatabase()
        {
            Handler.AddTerminal(TerminalB, "978", "en");
            // A paid check is placed in the worker's session under LastCheckPaid, which removal
            // must save.
            Worker(TerminalB).SetSessionObject("LastCheckPaid", new CheckInfo
            {
                Id = "77", ReceiptNo = "4711", PaymentDue = "0", TableNo = 7, SalesPoint = "0",
                CurrencyCode = "978", Text = "Table 7", TransactionType = "Purchase"
            });
            _sent.Clear();

            // Removal disposes the worker and saves the check in TERMINAL_LAST_PAIDCHECK under the
            // terminal id.
            Handler.RemoveTerminal(TerminalB);
            try
            {
                Assert.Null(Worker(TerminalB));
                var rows = PayTableDatabaseProvider.GetDataFromTable("CheckId,ReceiptNo,TableNo", "TERMINAL_LAST_PAIDCHECK", "WHERE TerminalId='" + TerminalB + "'", "");
                var row = Assert.Single(rows.Rows.Cast<System.Data.DataRow>());
                Assert.Equal("77", row["CheckId"]);
                Assert.Equal("4711", row["ReceiptNo"]);
                // The table number comes back as a long, not an int.
                Assert.Equal(7L, row["TableNo"]);

                // The disposed worker no longer listens.
                FromTerminal(TerminalB, Reply(999, 999, Result(999, 1)));
                Assert.Empty(_sent);
            }
            finally
            {
                // The row is deleted in finally, so later tests and runs find no leftover check
                // for this terminal.
                PayTableDatabaseProvider.DeleteDataFromTable("TERMINAL_LAST_PAIDCHECK", "WHERE TerminalId='" + TerminalB + "'");
            }
        }

        [Fact]
        public void TerminalAddedAgainBeforeItAnsweredHandsOverItsLastPaidCheck()
        {
            Handler.AddTerminal(TerminalB, "978", "en");
            var first = Worker(TerminalB);
            first.SetSessionObject("LastCheckPaid", new CheckInfo { Id = "78", ReceiptNo = "4712", PaymentDue = "0", SalesPoint = "0", CurrencyCode = "978" });

            // Adding an id that already has a worker replaces that worker, and the check held by
            // the replaced one is saved just as on removal.
            Handler.AddTerminal(TerminalB, "978", "en");
            try
            {
                Assert.NotSame(first, Worker(TerminalB));
                var rows = PayTableDatabaseProvider.GetDataFromTable("CheckId", "TERMINAL_LAST_PAIDCHECK", "WHERE TerminalId='" + TerminalB + "'", "");
                Assert.Equal("78", Assert.Single(rows.Rows.Cast<System.Data.DataRow>())["CheckId"]);
            }
            finally
            {
                PayTableDatabaseProvider.DeleteDataFromTable("TERMINAL_LAST_PAIDCHECK", "WHERE TerminalId='" + TerminalB + "'");
            }
        }

        [Fact]
        public void LoggingServiceWritesEveryMessageAndGoesOnAfterAFailedWrite()
        {
            string folder = Path.Combine(OnePayAtTable.FilePath, Guid.NewGuid().ToString("N"));
            var log = new LoggingService(folder, LogLevel.Info, false);
            // The folder is missing: this message cannot be written.
            log.Info("Lost");
            // The pause lets the service try the first write, and fail, before the folder is
            // created.
            Thread.Sleep(500);
            Directory.CreateDirectory(folder);

            // A null exception must still log the message text.
            log.Error("Error without exception", null);
            for (int i = 1; i <= 100; i++)
            {
                log.Info("Message " + i);
            }
            // Dispose must leave every line written, so the file read right after it holds the
            // last message.
            log.Dispose();

            // Single: every message of the service goes to one file in the folder.
            string text = File.ReadAllText(Directory.GetFiles(folder).Single());
            Directory.Delete(folder, true);
            Assert.Contains("Error without exception", text);
            Assert.Contains("Message 100", text);
        }

        [Fact]
        public void SettingsComeFromTheIniAndChangesAreWrittenBack()
        {
            string ini = Path.Combine(OutputDir, "payattable.ini");
            string original = File.ReadAllText(ini);
            // PayatTableHandler reads payattable.ini beside the assembly; the file's text is saved
            // first, then written back in finally together with the old exponent.
            var handler = new PayatTableHandler();
            try
            {
                Assert.Equal(2, OnePayAtTable.Instance.GetSettingsObject<int>("CurrencyExponent"));
                Assert.Equal("MobileManager", OnePayAtTable.Instance.GetSettingsObject<string>("ScriptName"));

                // SetSettingsObject changes the value in memory and writes it to the ini as "key =
                // value", so a new read through the handler gives 3.
                OnePayAtTable.Instance.SetSettingsObject("CurrencyExponent", 3);
                Assert.Equal(3, OnePayAtTable.Instance.GetSettingsObject<int>("CurrencyExponent"));
                Assert.Contains("CurrencyExponent = 3", File.ReadAllLines(ini));
                Assert.Equal(3, handler.GetPayatTableFileEntryValueInt("CurrencyExponent", 2));

                // A missing key, a value that is no number or a missing file give the default.
                Assert.Equal("x", handler.GetPayatTableFileEntryValueStr("NoSuchKey", "x"));
                // ScriptName holds text, so the Int getter falls back to its default, 5.
                Assert.Equal(5, handler.GetPayatTableFileEntryValueInt("ScriptName", 5));
                // Once the file is deleted, the lookup below gives the default that was passed in,
                // 201.
                File.Delete(ini);
                Assert.Equal(201, handler.GetPayatTableFileEntryValueInt("IssuerId", 201));
            }
            finally
            {
                File.WriteAllText(ini, original);
                OnePayAtTable.Instance.SetSettingsObject("CurrencyExponent", 2);
            }
        }

        [Fact]
        public void OptionalDataIsStoredReadAndDeleted()
        {
            // Made beside the assembly, whatever the working folder, and beside an unversioned file.
            string cwd = Directory.GetCurrentDirectory();
            File.WriteAllText(Path.Combine(OutputDir, "OptionalDataTest.db"), "");
            Directory.SetCurrentDirectory(Path.GetTempPath());
            // The version is added to the file name, so OptionalDataTest.db with 1 gives
            // OptionalDataTest_1.db.
            DatabaseProvider.CreateDataBase("OptionalDataTest.db", 1);
            try
            {
                Assert.True(File.Exists(Path.Combine(OutputDir, "OptionalDataTest_1.db")));
                DatabaseProvider.AddNewOptionalData("000000123456", "ECR1", "T1", "{\"od\":1}");

                Assert.Equal("{\"od\":1}", DatabaseProvider.GetOptionalData("000000123456", "ECR1", "T1"));
                // An entry is found by number, ECR id and terminal id together; a different ECR id
                // finds nothing and gives an empty string, not null.
                Assert.Equal("", DatabaseProvider.GetOptionalData("000000123456", "ECR2", "T1"));
                // With isPreAuth, the entry is still found when both ids are null.
                Assert.Equal("{\"od\":1}", DatabaseProvider.GetOptionalData("000000123456", null, null, isPreAuth: true));

                DatabaseProvider.DeleteOptionalData("000000123456", "ECR1", "T1");
                Assert.Equal("", DatabaseProvider.GetOptionalData("000000123456", "ECR1", "T1"));
            }
            finally
            {
                // The working folder applies to the whole process, so it is restored first; both
                // database files are then removed so the next run starts empty.
                Directory.SetCurrentDirectory(cwd);
                File.Delete(Path.Combine(OutputDir, "OptionalDataTest.db"));
                File.Delete(Path.Combine(OutputDir, "OptionalDataTest_1.db"));
            }
        }
    }
}
