using System.Linq;
using RenbeDor.Models;
using RenbeDor.Models.PayAtTable;
using Xunit;
using static ValnoLio.Tests.PaymentFlowTests;

namespace ValnoLio.Tests
{
    /// <summary>
    /// Refunds, reversals and free sales played as a terminal plays them against the POS stand-in:
    /// the refund check 1004 (-40.00), and amounts entered on the terminal with the FreeSale script.
    /// </summary>
    public class RefundFlowTests
    {
        [Fact]
        public void ARefundCheckIsRefundedToTheCardAndPostedToThePos()
        {
            using (var flow = new PayAtTableFlow())
            {
                OpenCheck(flow, 4, 1004);
                Assert.Equal(new[] { "Refund", "Cancel" }, flow.Options);
                flow.Choose(1);
                AssertTransfer(flow, "49", 4000);
                Settle(flow, "REFUND 40.00");
                Assert.True(flow.IsFree("1004"));
            }
        }

        [Fact]
        public void TheLastPaidChecksReceiptNumberReversesItsPaymentForTheRefundCheck()
        {
            using (var flow = new PayAtTableFlow())
            {
                PayCheck1003(flow);

                // Asked for the receipt number, an empty reply goes to the refund, not to a purchase.
                flow.Choose(4);
                flow.Enter(52, 1004);
                Assert.Equal(73, (int)flow.Query["id"]);
                flow.Send(PayAtTableFlow.Reply(998, 3, ""));
                Assert.Equal(new[] { "Refund", "Cancel" }, flow.Options);
                flow.Choose(2);

                flow.Choose(4);
                flow.Enter(52, 1004);
                flow.Enter(73, 5003);
                AssertTransfer(flow, "50", 4000);
                Settle(flow, "REVERSAL 40.00");
            }
        }

        [Fact]
        public void AFreeSaleIsPaidAndAFreeRefundRefundedByCardWithoutAPosCheck()
        {
            using (var flow = new PayAtTableFlow("FreeSale.json"))
            {
                FreeSale(flow, 1, "48", "CARD 15.00");
                flow.Ready();
                // The cashier stays for the next sale; shutting the app (query 24) ends the session.
                Assert.Equal(12, (int)flow.Query["id"]);
                flow.Enter(24, "");
                FreeSale(flow, 2, "49", "REFUND 15.00");
                flow.Ready();
                Assert.NotNull(flow.Last("InitPayAtTable"));
            }

            // With a one-feature cashier menu, a free sale ends the session.
            using (var flow = new PayAtTableFlow("FreeSale.json", edit: script => script.Commands["CashierMenu"].Settings.Features["FreeSale"] = true))
            {
                FreeSale(flow, 1, "48", "CARD 15.00");
                flow.Ready();
                Assert.NotNull(flow.Last("InitPayAtTable"));
            }
        }

        [Fact]
        public void AFreeSaleOfNothingAsksForTheAmountAgain()
        {
            using (var flow = new PayAtTableFlow("FreeSale.json"))
            {
                flow.ChooseOnIdle(1);
                flow.Enter(51, PayAtTableFlow.Cashier);
                flow.Sent.Clear();
                flow.Enter(12, 0);

                Assert.Equal(12, (int)flow.Query["id"]);
                flow.Enter(12, 1500);
                AssertTransfer(flow, "48", 1500);
            }
        }

        [Fact]
        public void ARefundTheTerminalRejectsLeavesTheCheckUnpaid()
        {
            using (var flow = new PayAtTableFlow())
            {
                OpenCheck(flow, 4, 1004);
                flow.Choose(1);
                flow.LocalMode(2);
                flow.Ready();
                Assert.Equal(69, (int)flow.Query["id"]);
                Assert.False(flow.IsFree("1004"));
                flow.Enter(69, "");
                Assert.Equal(new[] { "Refund", "Cancel" }, flow.Options);

                // Rejected by the card: the check is let go, and the cashier menu follows.
                flow.Choose(1);
                flow.LocalMode(3, Approved(4000) + "<RejectionSource>1</RejectionSource>");
                flow.Ready();
                Assert.Equal("Checks", (string)flow.Query["title"]);
                Assert.Equal(-4000, Due(flow, "1004"));
                Assert.True(flow.IsFree("1004"));
            }
        }

        [Fact]
        public void APartRefundOrReversalPrintsItsReceiptThenOffersTheRest()
        {
            using (var flow = new PayAtTableFlow())
            {
                OpenCheck(flow, 4, 1004);
                flow.Choose(1);
                PartOf1004(flow, "REFUND 40.00");
                Assert.Equal(new[] { "Refund", "Cancel" }, flow.Options);
                flow.Choose(1);
                AssertTransfer(flow, "49", 2000);
            }
            using (var flow = new PayAtTableFlow())
            {
                PayCheck1003(flow);
                flow.Choose(4);
                flow.Enter(52, 1004);
                flow.Enter(73, 5003);
                PartOf1004(flow, "REVERSAL 40.00");
                Assert.Equal(73, (int)flow.Query["id"]);
            }
        }

        [Fact]
        public void ARefundOrReversalThePosRefusesKeepsTheCheckForARetryWithTheSameNumber()
        {
            using (var flow = new PayAtTableFlow())
            {
                OpenCheck(flow, 4, 1004);
                flow.Choose(1);
                AssertRefusedKeepsTheCheck(flow);
            }
            using (var flow = new PayAtTableFlow())
            {
                PayCheck1003(flow);
                flow.Choose(4);
                flow.Enter(52, 1004);
                flow.Enter(73, 5003);
                AssertRefusedKeepsTheCheck(flow);
            }
        }

        [Fact]
        public void AFreeRefundAsksForTheCashierWhenThePosDoesNotAnswerTheLogOff()
        {
            using (var flow = new PayAtTableFlow("FreeSale.json", edit: script => script.Driver.Type = PosDriverType.OpiInterface))
            {
                // Logged in at the POS, then idle again with the cashier kept.
                flow.ChooseOnIdle(2);
                flow.Enter(51, PayAtTableFlow.Cashier);
                flow.Enter(24, "");
                flow.Pos.Dispose();

                flow.ChooseOnIdle(2);
                Assert.Equal(51, (int)flow.Query["id"]);
            }
        }

        /// <summary>
        /// 40.00 of check 1004 approved while another return at the till made it -60.00: the
        /// receipt printed, then what is left offered.
        /// </summary>
        private static void PartOf1004(PayAtTableFlow flow, string printText)
        {
            flow.Pos.Checks.Get("1004").AmountDue = -6000;
            flow.PrintText(printText);
            flow.LocalMode(0, Approved(4000));
            Assert.Equal(-2000, Due(flow, "1004"));
            flow.Ready();
            Assert.Contains(printText, flow.Printed);
            flow.Ready();
        }

        /// <summary>
        /// The approval of 40.00 for check 1004, which the till has refunded meanwhile: the check
        /// stays selected and is the last transaction, its number lowered again for the retry.
        /// </summary>
        private static void AssertRefusedKeepsTheCheck(PayAtTableFlow flow)
        {
            flow.Pos.Checks.Get("1004").AmountDue = 0;
            flow.LocalMode(0, Approved(4000));
            var check = flow.Worker.GetSessionObject<CheckInfo>("SelectedCheck");
            Assert.Same(check, flow.Worker.GetSessionObject<CheckInfo>("LastTrasNxtInfo"));
            Assert.Equal(0, check.SequnceNbr);
        }

        /// <summary>
        /// The terminal's print text and approval of 40.00 for check 1004: nothing due at the POS,
        /// the receipt printed, then the cashier menu.
        /// </summary>
        private static void Settle(PayAtTableFlow flow, string printText)
        {
            flow.PrintText(printText);
            flow.LocalMode(0, Approved(4000));
            Assert.Equal(0, Due(flow, "1004"));
            flow.Ready();
            Assert.Contains(printText, flow.Printed);
            flow.Ready();
            Assert.Equal("Checks", (string)flow.Query["title"]);
        }

        /// <summary>
        /// Option n of the idle screen with 15.00 entered, up to the receipt, which the POS printed
        /// from the check it booked.
        /// </summary>
        private static void FreeSale(PayAtTableFlow flow, int option, string type, string printText)
        {
            flow.ChooseOnIdle(option);
            flow.Enter(51, PayAtTableFlow.Cashier);
            flow.Enter(12, 1500);
            // A refund is confirmed on its menu first.
            if (type == "49")
            {
                flow.Choose(1);
            }
            AssertTransfer(flow, type, 1500);
            flow.PrintText(printText);
            flow.LocalMode(0, Approved(1500));
            flow.Ready();
            Assert.Equal(new[] { "Free sale", printText, "Due 0.00" }, flow.Printed.Take(3));
        }
    }
}
