/*
 * Drives whole pay-at-table sessions through PayAtTableFlow. Each test logs in, opens a check by
 * number and picks menu options. It then feeds in what the terminal would send (entered amounts,
 * print text, local-mode results, card data) and checks four things: the transfer the terminal was
 * asked for, the amount due that flow.Pos holds for the check, the printed lines and the next
 * query screen. The default and OPI scripts are played, sometimes changed per test through the
 * edit callback. OpenCheck, PayCheck1003, Pay, AssertTransfer, Approved and Due are also used by
 * RefundFlowTests through its using static import.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using CyreNor;
using RenbeDor;
using RenbeDor.Models;
using RenbeDor.Models.PayAtTable;
using Xunit;

namespace ValnoLio.Tests
{
    /// <summary>
    /// Payments of a check chosen on the terminal, played as a terminal plays them against the POS
    /// stand-in: the amount asked of the terminal, its local-mode result and print text, the payment
    /// posted to the POS, the receipt printed and the next screen.
    /// </summary>
    public class PaymentFlowTests
    {
        /// <summary>
        /// In the default script, choosing card or offline payment asks for an amount on query 12
        /// before the terminal is asked for it.
        /// </summary>
        private const string MobileManager = "payattable_default.json";
        /// <summary>
        /// In the OPI script, the first payment option opens a sub-menu of card, cash and offline
        /// card, each of which takes the whole amount due without asking for one.
        /// </summary>
        private const string Opi = "payattable_opi.json";

        /// <summary>
        /// A loyalty card as the terminal reads it; its BAN is the merchant id of Loyaltyinfo2.
        /// </summary>
        private const string LoyaltyCard = "<Dfs13JsonReceived><Data>{\"cardinfo\":{\"ver\":\"1.01\",\"pan\":\"4000******0002\",\"issid\":\"3\","
            + "\"Loyaltyinfo2\":{\"ver\":\"1.0\",\"mid\":\"7000123\",\"mtype\":\"\",\"issid\":\"12\"}}}</Data></Dfs13JsonReceived>";

        /// <summary>
        /// Check 1003 is due 2200. Paying 1000 leaves 1200, which shows as 12.00. After the receipt
        /// the payment menu of the same check follows, and the check stays taken until the second
        /// payment of 1200 brings it to zero.
        /// </summary>
        [Fact]
        public void CardPaymentPaysPartOfTheCheckThenTheRest()
        {
            using (var flow = new PayAtTableFlow(MobileManager))
            {
                // In the default script the by-number choice of the cashier menu is option 4; the
                // OPI tests pass 2.
                OpenCheck(flow, 4, 1003);
                flow.Choose(1);
                // Pay first asserts that the amount screen (query 12) is showing, so a different
                // menu path would fail here rather than later.
                Pay(flow, "48", 1000, "CARD 10.00");
                // 2200 - 1000 = 1200, booked at the POS as soon as the approval is handled, before
                // any Ready.
                Assert.Equal(1200, Due(flow, "1003"));
                // The first Ready lets the receipt print; the second moves on to the next screen.
                flow.Ready();
                Assert.Contains("CARD 10.00", flow.Printed);
                Assert.Contains("Due 12.00", flow.Printed);
                flow.Ready();
                // With money still due, the flow returns to this check's payment menu rather than
                // to the cashier menu.
                Assert.Equal("12.00 EUR", (string)flow.Query["title"]);
                // IsFree is false while the check is locked to this terminal; it becomes true only
                // once nothing is due (checked at the end).
                Assert.False(flow.IsFree("1003"));

                flow.Choose(1);
                Pay(flow, "48", 1200, "CARD 12.00");
                flow.Ready();
                Assert.Contains("Due 0.00", flow.Printed);
                flow.Ready();
                Assert.Equal("Checks", (string)flow.Query["title"]);
                Assert.True(flow.IsFree("1003"));
            }
        }

        /// <summary>
        /// Check 1002 is due 4800. A cash payment of that amount is booked straight from the
        /// entered value, with no transfer asked of the terminal, and the receipt is printed before
        /// any Ready.
        /// </summary>
        [Fact]
        public void CashPaymentPaysTheEnteredAmountAndPrintsTheReceipt()
        {
            using (var flow = new PayAtTableFlow(MobileManager))
            {
                OpenCheck(flow, 4, 1002);
                flow.Choose(2);
                flow.Enter(12, 4800);

                Assert.Equal(0, Due(flow, "1002"));
                Assert.Contains("Due 0.00", flow.Printed);
                flow.Ready();
                Assert.Equal("Checks", (string)flow.Query["title"]);
            }
        }

        /// <summary>
        /// In the OPI script, card payment asks the terminal for the full 2200 of check 1003 and
        /// books it from the approval alone. Cash payment of check 1002 books its full 4800 without
        /// any terminal exchange.
        /// </summary>
        [Fact]
        public void DirectPaymentPaysTheWholeCheckByCardOrInCash()
        {
            using (var flow = new PayAtTableFlow(Opi))
            {
                OpenCheck(flow, 2, 1003);
                flow.Choose(1);
                // The sub-menu's options are matched in order, so option numbers 1 to 3 below
                // depend on this order.
                Assert.Equal(new[] { "Card", "Cash", "Card offline" }, flow.Options);
                flow.Choose(1);
                AssertTransfer(flow, "48", 2200);
                flow.LocalMode(0, Approved(2200));
                Assert.Equal(0, Due(flow, "1003"));
                flow.Ready();
                Assert.Contains(flow.Printed, line => line.StartsWith("Paid 22.00"));
                flow.Ready();
                Assert.Equal("Checks", (string)flow.Query["title"]);

                // Already logged in, so only the by-number choice and check number are needed
                // here, not a full OpenCheck.
                flow.Choose(2);
                flow.Enter(52, 1002);
                flow.Choose(1);
                // Cash needs no terminal result: the check is paid as soon as it is chosen.
                flow.Choose(2);
                Assert.Equal(0, Due(flow, "1002"));
                Assert.Contains(flow.Printed, line => line.StartsWith("Paid 48.00"));
                flow.Ready();
                Assert.Equal("Checks", (string)flow.Query["title"]);
            }

            // With card payment the only feature of the payment menu, it starts with the check.
            var cardOnly = new Dictionary<string, bool> { { "DirectCardPayment", true } };
            using (var flow = new PayAtTableFlow(Opi, edit: script => script.Commands["Payment"].Settings.Features = cardOnly))
            {
                OpenCheck(flow, 2, 1001);
                // Check 1001's whole 12500 is asked of the terminal right after the check number
                // is entered, with no menu choice in between.
                AssertTransfer(flow, "48", 12500);
            }
        }

        /// <summary>
        /// The offline option asks the terminal for transaction type 64 instead of 48. In the
        /// default script it is option 3 with an entered amount; in the OPI script it is sub-option
        /// 3 with the full due.
        /// </summary>
        [Fact]
        public void ForcedOfflineAsksTheTerminalForAnOfflinePayment()
        {
            using (var flow = new PayAtTableFlow(MobileManager))
            {
                OpenCheck(flow, 4, 1002);
                flow.Choose(3);
                Pay(flow, "64", 4800, "OFFLINE 48.00");
                flow.Ready();
                Assert.Contains("OFFLINE 48.00", flow.Printed);
                flow.Ready();
                Assert.Equal("Checks", (string)flow.Query["title"]);
            }
            using (var flow = new PayAtTableFlow(Opi))
            {
                OpenCheck(flow, 2, 1002);
                flow.Choose(1);
                flow.Choose(3);
                AssertTransfer(flow, "64", 4800);
                flow.LocalMode(0, Approved(4800));
                Assert.Equal(0, Due(flow, "1002"));
                flow.Ready();
                Assert.Contains(flow.Printed, line => line.StartsWith("Paid 48.00"));
                flow.Ready();
                Assert.Equal("Checks", (string)flow.Query["title"]);
            }
        }

        /// <summary>
        /// Check 1001 is due 12500. Reading the loyalty card makes the POS lower it by 5.00 to
        /// 12000, and the cash payment of that new amount clears it.
        /// </summary>
        [Fact]
        public void DiscountReadsTheLoyaltyCardAndTheCheckIsPaidAtItsNewAmount()
        {
            WithLoyalty(() =>
            {
                using (var flow = new PayAtTableFlow(MobileManager))
                {
                    OpenCheck(flow, 4, 1001);
                    flow.Choose(5);
                    // This payment menu offers only card and cash, so option 2 is cash.
                    Assert.Equal(new[] { "Card", "Cash" }, flow.Options);
                    flow.Choose(2);
                    // The terminal is first asked for the card's data, with alltags set to "?".
                    Assert.Equal("?", (string)flow.Json["cardinfo"]["alltags"]);
                    flow.Send(LoyaltyCard);

                    // 12500 - 500 = 12000: the discount is applied at the POS as soon as the card
                    // data arrives.
                    Assert.Equal(12000, Due(flow, "1001"));
                    // Only after the discount is the amount screen shown, so the entered amount
                    // can match the new total.
                    Assert.Equal(12, (int)flow.Query["id"]);
                    flow.Enter(12, 12000);
                    Assert.Equal(0, Due(flow, "1001"));
                    Assert.Contains("Due 0.00", flow.Printed);
                }
            });
        }

        /// <summary>
        /// After check 1001 is paid by card with a loyalty card, the worker asks for a loyalty
        /// payment of 500. Its approval brings the check's LoyaltyAmount to zero before the receipt
        /// is printed.
        /// </summary>
        [Fact]
        public void WithLoyaltyTheCardPaymentIsFollowedByTheLoyaltyPayment()
        {
            WithLoyalty(() =>
            {
                using (var flow = new PayAtTableFlow(MobileManager))
                {
                    PayWithLoyaltyCard(flow);
                    flow.PrintText("LOYALTY 5.00");
                    flow.LocalMode(0, Approved(500));

                    // 500 - 500 = 0: the approved loyalty amount is booked at the POS on the
                    // local-mode result, before Ready.
                    Assert.Equal(0, flow.Pos.Checks.Get("1001").LoyaltyAmount);
                    flow.Ready();
                    Assert.Contains("LOYALTY 5.00", flow.Printed);
                    flow.Ready();
                    Assert.Equal("Checks", (string)flow.Query["title"]);
                }
            });
        }

        /// <summary>
        /// registered: true makes the flow's terminal known to the handler, so it can be removed.
        /// The row RemoveTerminal writes to TERMINAL_LAST_PAIDCHECK is deleted in finally, so a
        /// failed assertion does not leave it for later runs.
        /// </summary>
        [Fact]
        public void TheLastPaidCheckIsKeptAndStoredWhenTheTerminalIsRemoved()
        {
            using (var flow = new PayAtTableFlow(MobileManager, registered: true))
            {
                try
                {
                    PayCheck1003(flow);
                    // After the receipt and a new by-number choice, the worker's session still
                    // holds the paid check under LastCheckPaid.
                    flow.Choose(4);
                    Assert.Equal("5003", flow.Worker.GetSessionObject<CheckInfo>("LastCheckPaid").ReceiptNo);

                    PayAtTableFlow.Handler.RemoveTerminal(PayAtTableFlow.Terminal);
                    // The row is selected by this flow's terminal id, and Assert.Single then
                    // requires exactly one such row.
                    var rows = PayTableDatabaseProvider.GetDataFromTable("CheckId,ReceiptNo", "TERMINAL_LAST_PAIDCHECK", "WHERE TerminalId='" + PayAtTableFlow.Terminal + "'", "");
                    var row = Assert.Single(rows.Rows.Cast<DataRow>());
                    Assert.Equal("1003", row["CheckId"]);
                    Assert.Equal("5003", row["ReceiptNo"]);
                }
                finally
                {
                    PayTableDatabaseProvider.DeleteDataFromTable("TERMINAL_LAST_PAIDCHECK", "WHERE TerminalId='" + PayAtTableFlow.Terminal + "'");
                }
            }
        }

        /// <summary>
        /// No step here books anything at the POS, so the amount due of each check is asserted
        /// unchanged after each failure.
        /// </summary>
        [Fact]
        public void ARemovedOrRejectedCardAnUnreachablePosOrAnotherCurrencyLeavesTheCheckUnpaid()
        {
            using (var flow = new PayAtTableFlow(MobileManager))
            {
                // The card taken out: the status screen, then the payment menu of the same check.
                OpenCheck(flow, 4, 1003);
                flow.Choose(1);
                flow.Enter(12, 2200);
                // Taking the card out after the amount was sent brings screen 69. Answering it
                // with an empty entry returns to the payment menu, whose title still shows the
                // full 22.00.
                flow.RemoveCard();
                Assert.Equal(69, (int)flow.Query["id"]);
                flow.Enter(69, "");
                Assert.Equal("22.00 EUR", (string)flow.Query["title"]);
                Assert.Equal(2200, Due(flow, "1003"));

                // The POS gone when the terminal's result comes: the connection error, then the
                // cashier menu.
                flow.Choose(1);
                flow.Enter(12, 2200);
                // Disposing the POS before the approval arrives means the payment cannot be
                // posted, so screen 70 follows instead of a receipt.
                flow.Pos.Dispose();
                flow.LocalMode(0, Approved(2200));
                flow.Ready();
                Assert.Equal(70, (int)flow.Query["id"]);
                flow.Enter(70, "");
                Assert.Equal("Checks", (string)flow.Query["title"]);
                Assert.Equal(2200, Due(flow, "1003"));
            }

            // A terminal in kroner paying a check in euros: the POS refuses the currency.
            using (var flow = new PayAtTableFlow(Opi, currency: "578"))
            {
                OpenCheck(flow, 2, 1003);
                flow.Choose(1);
                flow.Choose(1);
                // The terminal approves 2200, but the POS refuses it in this currency, and screen
                // 74 follows.
                flow.LocalMode(0, Approved(2200));
                flow.Ready();
                Assert.Equal(74, (int)flow.Query["id"]);
                flow.Enter(74, "");
                Assert.Equal("Checks", (string)flow.Query["title"]);
                Assert.Equal(2200, Due(flow, "1003"));
            }

            // A loyalty payment the card rejects is not booked.
            WithLoyalty(() =>
            {
                using (var flow = new PayAtTableFlow(MobileManager))
                {
                    PayWithLoyaltyCard(flow);
                    // Result 3 with RejectionSource 1 is handled as refused by the card, so
                    // LoyaltyAmount stays at its 500.
                    flow.LocalMode(3, Approved(500) + "<RejectionSource>1</RejectionSource>");
                    Assert.Equal(500, flow.Pos.Checks.Get("1001").LoyaltyAmount);
                    flow.Ready();
                    Assert.Equal("Checks", (string)flow.Query["title"]);
                }
            });
        }

        /// <summary>
        /// The first approval of check 1003 is refused at the POS because the check's currency is
        /// set to 578 for just that payment, then reset to 978. The retry is paid normally. A
        /// reversal on refund check 1004 with receipt number 5003 then asks the terminal for type
        /// 50 and 4000.
        /// </summary>
        [Fact]
        public void ARetryOfARefusedPaymentKeepsItsNumberSoThePaidCheckCanBeReversed()
        {
            using (var flow = new PayAtTableFlow(MobileManager))
            {
                // The POS refuses the first payment: the check is then in another currency.
                var check = flow.Pos.Checks.Get("1003");
                OpenCheck(flow, 4, 1003);
                flow.Choose(1);
                // Changed only around the first Pay, so only that payment is refused.
                check.Currency = "578";
                Pay(flow, "48", 2200, "CARD 22.00");
                check.Currency = "978";
                flow.Ready();
                // Screen 69 after the refusal; the empty answer returns to the payment menu for
                // the retry.
                flow.Enter(69, "");
                flow.Choose(1);
                Pay(flow, "48", 2200, "CARD 22.00");
                flow.Ready();
                flow.Ready();

                flow.Choose(4);
                flow.Enter(52, 1004);
                // Query 73 takes the receipt number; 5003 is the number the paid check 1003 got in
                // these tests.
                flow.Enter(73, 5003);
                AssertTransfer(flow, "50", 4000);
            }
        }

        /// <summary>
        /// For each of card (1), cash (2) and offline (3), check 1001 is paid at its discounted
        /// 12000 with the loyalty card read first. Cancelling the menu that follows then asks the
        /// terminal once more for the 500 loyalty payment.
        /// </summary>
        [Fact]
        public void TheLoyaltyStepRestartedAfterTheBillIsPaidPaysTheBonusOfThePaidCheck()
        {
            WithLoyalty(() =>
            {
                // By card, in cash and offline; the Cancel key restarts the step.
                foreach (int option in new[] { 1, 2, 3 })
                {
                    using (var flow = new PayAtTableFlow(MobileManager))
                    {
                        OpenCheck(flow, 4, 1001);
                        flow.Choose(option);
                        flow.Send(LoyaltyCard);
                        if (option == 2)
                        {
                            flow.Enter(12, 12000);
                        }
                        else
                        {
                            // Card asks for type 48 and offline for type 64; both carry the same
                            // amount and print text.
                            Pay(flow, option == 1 ? "48" : "64", 12000, "PAID 120.00");
                            flow.Ready();
                        }
                        // The Cancel key on the menu after the bill restarts the loyalty step
                        // instead of leaving the check.
                        flow.CancelMenu();
                        AssertTransfer(flow, "62", 500);
                    }
                }
            });
        }

        /// <summary>
        /// Two cases must end without a payment. In the first, the card choice is made again after
        /// the POS went away during a card payment. In the second, a loyalty discount leaves
        /// nothing due.
        /// </summary>
        [Fact]
        public void ADirectPaymentLeftWithoutItsCheckOrWithNothingDueLeavesAsAnIncorrectAmountDoes()
        {
            // The POS gone during a card payment, then the card choice once more.
            using (var flow = new PayAtTableFlow(Opi))
            {
                OpenCheck(flow, 2, 1003);
                flow.Choose(1);
                flow.Choose(1);
                flow.Pos.Dispose();
                flow.LocalMode(0, Approved(2200));
                flow.Ready();
                Assert.Equal(70, (int)flow.Query["id"]);
                // After the connection error screen, the card choice leads to the cashier menu
                // rather than to a new payment.
                flow.Choose(1);
                Assert.Equal("Checks", (string)flow.Query["title"]);
            }

            // A loyalty card that takes all that is due, in cash and offline.
            WithLoyalty(() =>
            {
                foreach (int option in new[] { 2, 3 })
                {
                    // OnMobileManager points the OPI script's driver at the MobileManager server,
                    // which answers loyalty requests.
                    using (var flow = new PayAtTableFlow(Opi, edit: OnMobileManager))
                    {
                        // With 500 due, the 500 discount the card brings leaves 0, shown as 0.00
                        // EUR.
                        flow.Pos.Checks.Get("1001").AmountDue = 500;
                        OpenCheck(flow, 2, 1001);
                        flow.Choose(1);
                        flow.Choose(option);
                        flow.Send(LoyaltyCard);
                        Assert.Equal("0.00 EUR", (string)flow.Query["title"]);
                    }
                }
            });
        }

        /// <summary>
        /// After check 1001 is paid (card, cash or offline), the loyalty payment of 500 is approved
        /// while the check's LoyaltyAmount is briefly 0, so the POS refuses it and screen 69 is
        /// shown. The next loyalty attempt, with the card taken out, asks the terminal for the same
        /// 500 again.
        /// </summary>
        [Fact]
        public void ADirectLoyaltyPaymentThePosRefusesIsShownAndOneTheCardLeavesIsAskedForAgain()
        {
            WithLoyalty(() =>
            {
                // By card, in cash and offline.
                foreach (int option in new[] { 1, 2, 3 })
                {
                    using (var flow = new PayAtTableFlow(Opi, edit: OnMobileManager))
                    {
                        var check = flow.Pos.Checks.Get("1001");
                        OpenCheck(flow, 2, 1001);
                        flow.Choose(1);
                        flow.Choose(option);
                        flow.Send(LoyaltyCard);
                        // Cash needs no terminal approval and no extra Ready; card and offline
                        // need both.
                        if (option != 2)
                        {
                            flow.LocalMode(0, Approved(12000));
                            flow.Ready();
                        }
                        flow.Ready();

                        // The POS refuses the bonus once.
                        PresentLoyaltyCard(flow);
                        // LoyaltyAmount is 0 only while the approval is handled, which makes the
                        // POS refuse the bonus; it is set back to 500 right after.
                        check.LoyaltyAmount = 0;
                        flow.LocalMode(0, Approved(500));
                        check.LoyaltyAmount = 500;
                        flow.Ready();
                        Assert.Equal(69, (int)flow.Query["id"]);

                        flow.Ready();
                        PresentLoyaltyCard(flow);
                        flow.RemoveCard();
                        // Removing the card leaves the bonus unpaid, so the same type 62 transfer
                        // of 500 is asked again.
                        AssertTransfer(flow, "62", 500);
                    }
                }
            });
        }

        /// <summary>
        /// Logs in and chooses a check by its number (option byNumber of the cashier menu).
        /// </summary>
        internal static void OpenCheck(PayAtTableFlow flow, int byNumber, int checkId)
        {
            // Logging in brings the cashier menu, where byNumber picks the entry by check number.
            flow.LogIn();
            flow.Choose(byNumber);
            // Query 52 takes the check number.
            flow.Enter(52, checkId);
        }

        /// <summary>
        /// Check 1003 paid in full by card, up to the cashier menu after its receipt.
        /// </summary>
        internal static void PayCheck1003(PayAtTableFlow flow)
        {
            // Check 1003's full 2200 is paid by card. The two Ready calls go past the receipt to
            // the cashier menu, which callers expect to be showing.
            OpenCheck(flow, 4, 1003);
            flow.Choose(1);
            Pay(flow, "48", 2200, "CARD 22.00");
            flow.Ready();
            flow.Ready();
        }

        /// <summary>
        /// An amount entered on the terminal, the transfer it is asked for, its print text and its
        /// approval.
        /// </summary>
        internal static void Pay(PayAtTableFlow flow, string type, int amount, string printText)
        {
            // The amount screen must be showing; otherwise the test stops here rather than
            // entering the amount into another screen.
            Assert.Equal(12, (int)flow.Query["id"]);
            flow.Enter(12, amount);
            AssertTransfer(flow, type, amount);
            flow.PrintText(printText);
            // Result 0 with an approval of the same amount, so the POS books exactly what was
            // entered.
            flow.LocalMode(0, Approved(amount));
        }

        /// <summary>
        /// Check 1001 paid by card with a loyalty card, up to the loyalty payment of its bonus,
        /// whose card the worker has handed the terminal.
        /// </summary>
        private static void PayWithLoyaltyCard(PayAtTableFlow flow)
        {
            // Option 1 of the default payment menu is card; the loyalty card is read first, which
            // lowers the 12500 due to 12000.
            OpenCheck(flow, 4, 1001);
            flow.Choose(1);
            flow.Send(LoyaltyCard);
            Pay(flow, "48", 12000, "CARD 120.00");
            // Two Ready calls go past the card receipt to the loyalty payment that follows it.
            flow.Ready();
            flow.Ready();
            PresentLoyaltyCard(flow);
        }

        /// <summary>
        /// The loyalty payment of check 1001's bonus asked of the terminal, which asks for the card
        /// and is handed it by the worker.
        /// </summary>
        private static void PresentLoyaltyCard(PayAtTableFlow flow)
        {
            AssertTransfer(flow, "62", 500);
            // Sent is cleared so that Await sees only what the worker sends after the PRESENT CARD
            // text.
            flow.Sent.Clear();
            flow.Send("<Dfs13DisplayText><Text>PRESENT CARD</Text></Dfs13DisplayText>");
            // The worker hands the terminal track 2 data made from the loyalty card's mid 7000123,
            // followed by "=0000".
            Assert.Equal("7000123=0000", flow.Await("Dfs13TransferCardData/Track2"));
        }

        /// <summary>
        /// The direct payments of the OPI script against the MobileManager stand-in, which answers
        /// loyalty requests.
        /// </summary>
        private static void OnMobileManager(Script script)
        {
            // Only the driver type and its server address change; the rest of the OPI script's
            // menus stay as they are.
            script.Driver.Type = PosDriverType.MobileManager;
            script.Driver.Settings["Server"] = "127.0.0.1";
        }

        internal static void AssertTransfer(PayAtTableFlow flow, string type, int amount)
        {
            // Last reads the field from the most recent message, so only the latest transfer
            // request is checked.
            Assert.Equal(type, flow.Last("Dfs13TransferAmount/TransactionType"));
            // The amount is compared as the int's plain decimal text, for example 2200 as "2200".
            Assert.Equal(amount.ToString(), flow.Last("Dfs13TransferAmount/Amount1"));
        }

        /// <summary>
        /// The fields of an approved local-mode result that the POS clients post.
        /// </summary>
        internal static string Approved(int amount)
        {
            // Only TotalAmount varies; callers append further fields, such as RejectionSource,
            // after this text.
            return "<TotalAmount>" + amount + "</TotalAmount><StanAuth>123456789012</StanAuth><TCC>T</TCC><SiteID>1</SiteID><TruncatedPAN>4000******0002</TruncatedPAN>";
        }

        internal static int Due(PayAtTableFlow flow, string checkId)
        {
            // Reads the check held by flow.Pos at this moment, so it shows what the POS has booked
            // so far.
            return flow.Pos.Checks.Get(checkId).AmountDue;
        }

        private static void WithLoyalty(Action flow)
        {
            // The ini text is read before the Loyalty switch is set and written back in finally,
            // so any change the switch makes to the file is undone even when the body fails.
            string ini = Path.Combine(PayAtTableFlow.OutputDir, "payattable.ini");
            string original = File.ReadAllText(ini);
            OnePayAtTable.Instance.SetSettingsObject("Loyalty", true);
            try
            {
                flow();
            }
            finally
            {
                // Loyalty is switched off again so later tests run without it whatever the body
                // did.
                OnePayAtTable.Instance.SetSettingsObject("Loyalty", false);
                File.WriteAllText(ini, original);
            }
        }
    }
}
