/*
 * Plays a pay-at-table session through PayAtTableFlow. Each test builds a flow from one of two
 * script files, then makes choices and entries. It checks the resulting query, options, sent
 * requests, printed text and worker session. Theories run the same steps on both scripts to show
 * where they differ, such as which options sit at which place. Tests that change shared state (the
 * OnePayAtTable settings, payattable.ini and the sales-point table) put it back in finally, so
 * later tests start from the defaults.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml;
using CyreNor;
using RenbeDor;
using RenbeDor.Models;
using RenbeDor.Models.PayAtTable;
using Xunit;

namespace ValnoLio.Tests
{
    /// <summary>
    /// A terminal's session up to the payment menu, played as a terminal plays it against the POS
    /// stand-in: login, check lookup, pre-check, settings, receipt copy and leaving admin mode.
    /// </summary>
    public class SessionFlowTests
    {
        /// <summary>
        /// Script file names passed to PayAtTableFlow. The two scripts offer different menus for
        /// the same session.
        /// </summary>
        private const string MobileManager = "payattable_default.json";
        private const string Opi = "payattable_opi.json";

        [Theory]
        [InlineData(MobileManager)]
        [InlineData(Opi)]
        public void CashierLogsInAndIsRememberedWhenAutoLoginSaysSo(string script)
        {
            string ini = Path.Combine(PayAtTableFlow.OutputDir, "payattable.ini");
            // The ini text is saved so the finally can write it back, whatever the test stored in
            // it.
            string original = File.ReadAllText(ini);
            using (var flow = new PayAtTableFlow(script))
            {
                try
                {
                    // AutoLogin is switched on in the shared settings before the first choice, so
                    // this login is remembered.
                    OnePayAtTable.Instance.SetSettingsObject("AutoLogin", 1);
                    flow.ChooseOnIdle(1);
                    // Choosing the first idle option leads to query 51, which asks for the cashier
                    // id.
                    Assert.Equal(51, (int)flow.Query["id"]);
                    flow.Enter(51, "42");

                    Assert.Equal("Checks", (string)flow.Query["title"]);
                    Assert.Equal("42", flow.Worker.GetSessionObject<string>("CashierId"));
                    // Only the Opi script stores a SessionId at login. With the other script it
                    // stays null.
                    Assert.Equal(script == Opi, flow.Worker.GetSessionObject<string>("SessionId") != null);

                    // Idle again after a card removal, the remembered cashier needs no login.
                    flow.RemoveCard();
                    // After a card removal the last request sent is the idle screen again.
                    Assert.NotNull(flow.Last("InitPayAtTable"));
                    // The same choice now goes straight to Checks and keeps cashier 42, with no
                    // query 51.
                    flow.ChooseOnIdle(1);
                    Assert.Equal("Checks", (string)flow.Query["title"]);
                    Assert.Equal("42", flow.Worker.GetSessionObject<string>("CashierId"));
                }
                finally
                {
                    // Reset to 0 so later tests get a login query on every session.
                    OnePayAtTable.Instance.SetSettingsObject("AutoLogin", 0);
                    File.WriteAllText(ini, original);
                }
            }
        }

        [Fact]
        public void ALoginThePosRefusesAsksForTheCashierAgain()
        {
            using (var flow = new PayAtTableFlow(Opi))
            {
                // The POS refuses cashier 7, so query 51 is shown again and no CashierId is
                // stored.
                flow.LogIn("7");

                Assert.Equal(51, (int)flow.Query["id"]);
                Assert.Null(flow.Worker.GetSessionObject<string>("CashierId"));
            }
        }

        [Fact]
        public void ChecksAreFoundByTableNameOrNumberAndTheChosenOneIsLockedForPayment()
        {
            using (var flow = new PayAtTableFlow(MobileManager))
            {
                flow.LogIn();
                Assert.Equal(new[] { "Open checks", "Check by table", "Check by name", "Check by number" }, flow.Options);

                // Open checks of the sales point; a card removal leads back to the cashier menu.
                flow.Choose(1);
                // Open checks are listed in the POS's order. Option 2 is Olsen, whose check is
                // 1002.
                Assert.Equal(new[] { "Hansen", "Olsen", "Table 9", "Berg" }, flow.Options);
                flow.Choose(2);
                AssertPaymentMenu(flow, "1002", "48.00 EUR");
                // While its payment menu shows, the chosen check is locked at the POS.
                Assert.False(flow.IsFree("1002"));
                Assert.Equal(new[] { "Card", "Cash", "Card offline", "Loyalty card", "Discount", "Print check" }, flow.Options);
                flow.RemoveCard();
                Assert.Equal("Checks", (string)flow.Query["title"]);

                flow.Choose(2);
                // Query 75 takes a table number. Table 7 holds Hansen's and Olsen's checks, and
                // option 1 picks Hansen's 1001.
                flow.Enter(75, 7);
                Assert.Equal(new[] { "Hansen", "Olsen" }, flow.Options);
                flow.Choose(1);
                AssertPaymentMenu(flow, "1001", "125.00 EUR");
                flow.RemoveCard();

                flow.Choose(3);
                // By name, the checks are listed in alphabetical order with their numbers. Option
                // 3 is Olsen, check 1002 again.
                Assert.Equal(new[] { "Berg (5004)", "Hansen (5001)", "Olsen (5002)" }, flow.Options);
                flow.Choose(3);
                AssertPaymentMenu(flow, "1002", "48.00 EUR");
                flow.RemoveCard();

                flow.Choose(4);
                // Query 52 takes a check number, which opens that check directly.
                flow.Enter(52, 1003);
                AssertPaymentMenu(flow, "1003", "22.00 EUR");
            }
        }

        [Fact]
        public void WithOpiChecksAreFoundByTableOrNumber()
        {
            using (var flow = new PayAtTableFlow(Opi))
            {
                flow.LogIn();
                Assert.Equal(new[] { "Check by table", "Check by number" }, flow.Options);

                flow.Choose(1);
                flow.Enter(75, 7);
                // Opi lists a table's checks by number. Option 2 is 1002.
                Assert.Equal(new[] { "1001", "1002" }, flow.Options);
                flow.Choose(2);
                AssertPaymentMenu(flow, "1002", "48.00 EUR");
                Assert.Equal(new[] { "Pay all", "Print check" }, flow.Options);
                flow.RemoveCard();

                // A table with one check opens it at once.
                flow.Choose(1);
                // Table 9 holds only check 1003, so the payment menu opens without a list.
                flow.Enter(75, 9);
                AssertPaymentMenu(flow, "1003", "22.00 EUR");
                flow.RemoveCard();

                flow.Choose(2);
                flow.Enter(52, 1001);
                AssertPaymentMenu(flow, "1001", "125.00 EUR");
            }
        }

        [Fact]
        public void AMenuChoiceRunsTheOptionShownAtThatPlace()
        {
            // The features of the idle, cashier, discount and direct payment menus in the reverse
            // order of the script's commands.
            using (var flow = new PayAtTableFlow(MobileManager, edit: script => Reverse(script, "Init", "CashierMenu", "ChangeAmount")))
            {
                flow.Ready();
                // The idle menu is reversed, so option 2 is now Log in.
                Assert.Equal(new[] { "Administration", "Log in" }, flow.Sent.Last().SelectNodes("NetsRequest/InitPayAtTable/Options/Option").Cast<XmlNode>().Select(x => x.InnerText));
                flow.ChooseOnIdle(2);
                flow.Enter(51, PayAtTableFlow.Cashier);
                // Option 1 of the reversed cashier menu is Check by number.
                Assert.Equal(new[] { "Check by number", "Check by name", "Check by table", "Open checks" }, flow.Options);
                flow.Choose(1);
                flow.Enter(52, 1003);
                // The payment menu is not reversed, so option 5 is still Discount. Its menu shows
                // Card and Cash swapped, and option 2 there runs CardPayment.
                flow.Choose(5);
                Assert.Equal(new[] { "Cash", "Card" }, flow.Options);
                flow.Choose(2);
                Assert.Equal("CardPayment", flow.Worker.LastExecutedCommand);
            }
            using (var flow = new PayAtTableFlow(Opi, edit: script => Reverse(script, "DirectPayment")))
            {
                // Opens check 1003 through option 2, Opi's check by number. Option 1 of its
                // payment menu then leads to the reversed direct payment menu.
                PaymentFlowTests.OpenCheck(flow, 2, 1003);
                flow.Choose(1);
                Assert.Equal(new[] { "Card offline", "Cash", "Card" }, flow.Options);
                Assert.NotEqual(TerminalState.Error, flow.Worker.State);
                flow.Choose(3);
                // Option 3 is now Card. It must transfer the check's 22.00 as 2200.
                PaymentFlowTests.AssertTransfer(flow, "48", 2200);
            }
        }

        private static void Reverse(Script script, params string[] commands)
        {
            foreach (string command in commands)
            {
                var settings = script.Commands[command].Settings;
                // Rebuilt from the reversed pairs, so the menus list the features last to first.
                settings.Features = settings.Features.Reverse().ToDictionary(x => x.Key, x => x.Value);
            }
        }

        private static void AssertPaymentMenu(PayAtTableFlow flow, string checkId, string title)
        {
            // A payment menu means all of these: the check is in the session, Payment ran last,
            // and the title gives amount and currency.
            Assert.Equal(checkId, flow.Worker.GetSessionObject<CheckInfo>("SelectedCheck").Id);
            Assert.Equal("Payment", flow.Worker.LastExecutedCommand);
            Assert.Equal(title, (string)flow.Query["title"]);
        }

        [Theory]
        [InlineData(MobileManager)]
        [InlineData(Opi)]
        public void NoChecksFoundShowsThatScreenThenTheCashierMenu(string script)
        {
            using (var flow = new PayAtTableFlow(script))
            {
                flow.LogIn();
                // The by-table option sits at 1 in Opi and at 2 in the other script. Table 99 has
                // no checks, which gives query 68.
                flow.Choose(script == Opi ? 1 : 2);
                flow.Enter(75, 99);
                Assert.Equal(68, (int)flow.Query["id"]);
                // Answering query 68 with an empty reply returns to the cashier's Checks menu.
                flow.Enter(68, "");
                Assert.Equal("Checks", (string)flow.Query["title"]);

                // The by-number option sits at 2 or 4. Check 9999 is unknown, which also gives
                // query 68.
                flow.Choose(script == Opi ? 2 : 4);
                flow.Enter(52, 9999);
                Assert.Equal(68, (int)flow.Query["id"]);
            }
        }

        [Fact]
        public void ACheckLockedElsewhereOrInAnotherCurrencyIsRefused()
        {
            // The terminal's currency is set to 578, different from the checks' currency.
            using (var flow = new PayAtTableFlow(MobileManager, currency: "578"))
            {
                flow.LogIn();
                flow.Choose(4);
                // Locks 1002 under another terminal id directly at the POS, so the session finds
                // it locked elsewhere and shows query 71.
                Assert.True(flow.Worker.PosClient.LockCheck(PayAtTableFlow.Cashier, "0", "39999998", "1002"));
                flow.Enter(52, 1002);
                Assert.Equal(71, (int)flow.Query["id"]);

                // A check in euros on a terminal in kroner is unlocked again.
                flow.Enter(52, 1003);

                // The currency refusal is query 74. It must clear SelectedCheck and unlock the
                // check again.
                Assert.Equal(74, (int)flow.Query["id"]);
                Assert.Null(flow.Worker.GetSessionObject<CheckInfo>("SelectedCheck"));
                Assert.True(flow.IsFree("1003"));
            }
        }

        [Theory]
        [InlineData(MobileManager, 4, 6)]
        [InlineData(Opi, 2, 2)]
        public void PreCheckPrintsTheCheckThenShowsThePaymentMenuAgain(string script, int byNumber, int preCheck)
        {
            using (var flow = new PayAtTableFlow(script))
            {
                flow.LogIn();
                flow.Choose(byNumber);
                flow.Enter(52, 1003);
                flow.Choose(preCheck);

                Assert.Contains("2 Coffee           22.00", flow.Printed);
                Assert.Contains("Due 22.00", flow.Printed);
                // Once the terminal reports ready after printing, the payment menu for the same
                // check returns.
                flow.Ready();
                Assert.Equal("Payment", flow.Worker.LastExecutedCommand);
                Assert.Equal("22.00 EUR", (string)flow.Query["title"]);

                // A reply without results also leaves the pre-check for the payment menu.
                flow.Choose(preCheck);
                flow.Send(PayAtTableFlow.Reply(998, 3, ""));
                Assert.Equal("22.00 EUR", (string)flow.Query["title"]);
            }
        }

        [Fact]
        public void ReceiptCopyIsAskedOfTheTerminalThenTheIdleScreenShows()
        {
            using (var flow = new PayAtTableFlow(MobileManager))
            {
                flow.ChooseOnIdle(2);
                // The second idle option opens the admin menu. Its third option, Printing, asks
                // the terminal for admin code 12604.
                Assert.Equal(new[] { "Settings", "Terminal", "Printing" }, flow.Options);
                flow.Choose(3);
                Assert.Equal("12604", flow.Last("Dfs13Administration/AdmCode"));

                flow.PrintText("COPY");
                // The terminal's print, local-mode result 0 and ready message lead back to the
                // idle screen.
                flow.LocalMode(0);
                flow.Ready();
                Assert.Equal("Pay at table", flow.Last("InitPayAtTable/Title"));
            }
        }

        [Fact]
        public void SettingsShowTheirOptionsAndStoreTheChosenValue()
        {
            string ini = Path.Combine(PayAtTableFlow.OutputDir, "payattable.ini");
            string original = File.ReadAllText(ini);
            // Settings live in a shared instance, so every change below is undone in finally.
            var settings = OnePayAtTable.Instance;
            using (var flow = new PayAtTableFlow(MobileManager))
            {
                try
                {
                    flow.ChooseOnIdle(2);
                    flow.Choose(1);
                    Assert.Equal(new[] { "Sales point", "Login type", "Loyalty card", "Currency", "Decimals", "Amount entry" }, flow.Options);

                    flow.Choose(1);
                    // Query 55 takes the sales point. It is kept on the worker and stored in
                    // TERMINAL_SALESPOINT under this terminal's id.
                    flow.Enter(55, 3);
                    Assert.Equal(3, flow.Worker.SalesPoint);
                    var row = PayTableDatabaseProvider.GetDataFromTable("SalesPoint", "TERMINAL_SALESPOINT", "WHERE TerminalId='" + PayAtTableFlow.Terminal + "'", "");
                    Assert.Equal("3", Convert.ToString(row.Rows[0]["SalesPoint"]));

                    flow.Choose(2);
                    Assert.Equal(new[] { "Typed id", "Staff card" }, flow.Options);
                    // Each setting stores the option's position as a value. The second login type
                    // becomes 1, the second loyalty choice true, the second currency 578, the
                    // first decimals choice exponent 0 and the second amount entry mode 1.
                    flow.Choose(2);
                    flow.Choose(3);
                    Assert.Equal(new[] { "Off", "On" }, flow.Options);
                    flow.Choose(2);
                    flow.Choose(4);
                    Assert.Equal(new[] { "EUR", "NOK", "SEK", "DKK" }, flow.Options);
                    flow.Choose(2);
                    flow.Choose(5);
                    Assert.Equal(new[] { "0", "2" }, flow.Options);
                    flow.Choose(1);
                    flow.Choose(6);
                    Assert.Equal(new[] { "Whole units", "Minor units" }, flow.Options);
                    flow.Choose(2);

                    Assert.Equal("Settings", (string)flow.Query["title"]);
                    Assert.Equal(1, settings.GetSettingsObject<int>("LoginType"));
                    Assert.True(settings.GetSettingsObject<bool>("Loyalty"));
                    Assert.Equal("578", settings.GetSettingsObject<string>("CurrencyCode"));
                    Assert.Equal(0, settings.GetSettingsObject<int>("CurrencyExponent"));
                    Assert.Equal(1, settings.GetSettingsObject<int>("CurrencyMode"));
                    // Reading back through the file handler shows the values were written to
                    // payattable.ini. Each fallback differs from the expected value, as for
                    // CurrencyExponent with 2 against 0.
                    var handler = new RenbeDor.PropertyHandler.PayatTableHandler();
                    Assert.Equal(1, handler.GetPayatTableFileEntryValueInt("LoginType", 0));
                    Assert.Equal(1, handler.GetPayatTableFileEntryValueInt("Loyalty", 0));
                    Assert.Equal(0, handler.GetPayatTableFileEntryValueInt("CurrencyExponent", 2));
                    Assert.Equal(1, handler.GetPayatTableFileEntryValueInt("CurrencyMode", 0));
                }
                finally
                {
                    // Puts the defaults back in the shared settings, the ini and the database, in
                    // case the test failed partway.
                    settings.SetSettingsObject("LoginType", 0);
                    settings.SetSettingsObject("Loyalty", false);
                    settings.SetSettingsObject("CurrencyCode", null);
                    settings.SetSettingsObject("CurrencyExponent", 2);
                    settings.SetSettingsObject("CurrencyMode", 0);
                    File.WriteAllText(ini, original);
                    PayTableDatabaseProvider.DeleteDataFromTable("TERMINAL_SALESPOINT", "WHERE TerminalId='" + PayAtTableFlow.Terminal + "'");
                }
            }
        }

        [Fact]
        public void AdminModeLeavesPayAtTable()
        {
            using (var flow = new PayAtTableFlow(MobileManager))
            {
                flow.ChooseOnIdle(2);
                flow.Choose(2);

                // The admin menu's second option, Terminal, sends admin code 12603 and disables
                // the worker.
                Assert.Equal("12603", flow.Last("Dfs13Administration/AdmCode"));
                Assert.False(flow.Worker.Enabled);
                flow.Sent.Clear();
                flow.ChooseOnIdle(1);
                // A disabled worker must send nothing for an idle choice.
                Assert.Empty(flow.Sent);
            }
        }

        [Fact]
        public void AdminFinishShowsTheIdleScreenAndUnlocksTheSelectedCheck()
        {
            using (var flow = new PayAtTableFlow(MobileManager))
            {
                flow.LogIn();
                flow.Choose(4);
                flow.Enter(52, 1003);
                Assert.False(flow.IsFree("1003"));

                // AdminFinish called directly must show the idle screen, clear the selected check
                // and unlock it at the POS.
                flow.Worker.AdminFinish();
                Assert.Equal("Pay at table", flow.Last("InitPayAtTable/Title"));
                Assert.Null(flow.Worker.GetSessionObject<CheckInfo>("SelectedCheck"));
                Assert.True(flow.IsFree("1003"));
            }
        }

        [Fact]
        public void ACardRemovedOnThePaymentMenuLeadsToTheCashierMenuAndReleasesTheCheck()
        {
            using (var flow = new PayAtTableFlow(MobileManager))
            {
                flow.LogIn();
                flow.Choose(4);
                flow.Enter(52, 1002);
                Assert.False(flow.IsFree("1002"));

                // A card removal on the payment menu returns to the cashier menu and unlocks the
                // check.
                flow.RemoveCard();

                Assert.Equal("Checks", (string)flow.Query["title"]);
                Assert.True(flow.IsFree("1002"));
            }
        }
    }
}
