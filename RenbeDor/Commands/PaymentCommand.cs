/*
 * Holds two payment steps that both start from the check stored under SelectedCheck and fall back
 * to the cashier menu when it is missing. PaymentCommand writes the amount due into its own script
 * title and lets the base command drive the screen. PaymentCommandNegative handles refunds. When
 * the last paid check has a receipt number it asks the cashier for one, and the answer decides
 * between ReversalPayment, which gets the reply, and RefundPayment as a new transaction. Both
 * steps return to the cashier menu after a card removal, and the negative step's Cancel unlocks
 * the check and then either ends the admin session or returns to the menu.
 */
using RenbeDor.Common;
using RenbeDor.Common.Enum;
using RenbeDor.Interfaces;
using RenbeDor.Models;
using RenbeDor.Models.Messages;
using RenbeDor.Models.PayAtTable;
using System;
using System.Linq;

namespace RenbeDor.Commands
{
    internal class PaymentCommand : BaseCommand
    {
        public PaymentCommand(string name, string step, ITerminalWorker worker, Script script)
            : base(name, step, worker, script)
        {
        }

        public override void Process(AgentResponse message)
        {
            // The check is tested before the message, so even a card removal goes straight to the
            // cashier menu when no check is selected.
            var check = Worker.GetSessionObject<CheckInfo>(Constants.SelectedCheck);
            if (check == null)
            {
                Worker.NavigateToCommand(Constants.CashierMenu);
                return;
            }
            if (message != null && message.Type == MessageType.ProcessMsV2_LocalMode)
            {
                ProcessLocalMode(message.Dfs13LocalMode);
                return;
            }
            // This changes the shared script settings, so the title stays set for later uses of
            // this command. PaymentDue is treated as minor units and its sign is dropped. For
            // example, -1250 becomes 12.50 followed by the currency text for Worker.CurrencyCode,
            // with the current culture's decimal separator.
            Script.Commands[Name].Settings.Messages["Title"] = string.Format("{0:0.00} {1}", Math.Abs(Convert.ToDecimal(check.PaymentDue) / 100), Constants.CurrencyCodes[Worker.CurrencyCode]);
          
            // The base command builds the screen only after the title is in place.
            base.Process(message);
        }
 
        public override void ProcessLocalMode(LocalMode msg)
        {
            switch (msg.Result)
            {
                case (int)LocalResultCardResult.MODE_CARD_REMOVED:
                    Worker.State = TerminalState.CardRemoveFromReader;
                    Worker.CardRemoveToScreen = Constants.CashierMenu;
                    break;
            }
        }
    }

    internal class PaymentCommandNegative : BaseCommand
    {
        public PaymentCommandNegative(string name, string step, ITerminalWorker worker, Script script)
      : base(name, step, worker, script)
        {
        }

        public override void Process(AgentResponse message)
        {
            var check = Worker.GetSessionObject<CheckInfo>(Constants.SelectedCheck);
            if (check == null)
            {
                Worker.NavigateToCommand(Constants.CashierMenu);
                return;
            }
            // LastCheckPaid decides the entry path: a stored receipt number lets the cashier
            // choose a reversal, and anything else starts a refund.
            var lastCheck = Worker.GetSessionObject<CheckInfo>("LastCheckPaid");

            // For a null message these two branches cover every case (&& binds tighter than || in
            // the second condition), so the switch below only sees terminal replies.
            if (message == null && lastCheck != null && lastCheck.ReceiptNo != null)
            {
                ShowEnterReceiptNo();
                return;
            }
            else if (message == null && lastCheck == null || (message == null && lastCheck != null && lastCheck.ReceiptNo == null))
            {
                // RefundPayment gets no message, so it starts as its own first entry.
                Worker.ExecuteCommand(Constants.RefundPayment, null); //o noua tranzactie
                return;
            }
            // Message types other than JSON and local mode are ignored.
            switch (message.Type)
            {
                case MessageType.ProcessMsV2_JSON:
                    var info = Util.GetJsonObject<DeviceAttribute>(message.Dfs13JsonReceived);
                    ProcessJson(info, message);
                    break;
                
                case MessageType.ProcessMsV2_LocalMode:
                    ProcessLocalMode(message.Dfs13LocalMode);
                    break;
            }
        }
        public override void ProcessLocalMode(LocalMode msg)
        {
            switch (msg.Result)
            {
                case (int)LocalResultCardResult.MODE_CARD_REMOVED:
                    Worker.State = TerminalState.CardRemoveFromReader;
                    Worker.CardRemoveToScreen = Constants.CashierMenu;
                    break;
            }
        }
        private void ProcessJson(DeviceAttribute msg, AgentResponse message)
        {
           
            if (msg.Da == null)
            {
                return;
            }
            if (msg.Da.T2Ra != null && msg.Da.T2Ra.Results != null && msg.Da.T2Ra.Results.Any())
            {

                var result = msg.Da.T2Ra.Results.First();

                // The reply carries the same Type and Action as the prompt from
                // ShowEnterReceiptNo. Results of any other kind are dropped without a response.
                if ((msg.Da.Type == (int)DaTypes.STC_TYPE_ECR_INPUT && msg.Da.Action == (int)EcrInputActions.VT_INP_ALPHANUM))
                {
                    int value = 0;
                    // The first result's Value is the entered number. Text that is not an integer
                    // re-enters Process with null, which shows the prompt again while
                    // LastCheckPaid still holds a receipt number.
                    if (Int32.TryParse(result.Value, out value))
                    {
                        // Example: "00123" parses to 123 and matches a ReceiptNo that converts to
                        // 123. With SequnceNbr 1 the last payment is reversed; any other number or
                        // sequence starts a new refund.
                        var lastCheck = Worker.GetSessionObject<CheckInfo>("LastCheckPaid");
                        if (lastCheck != null && value == Convert.ToInt32(lastCheck.ReceiptNo) && lastCheck.SequnceNbr == 1)
                        {
                            // The terminal's reply is passed on to ReversalPayment, while the
                            // refund path starts with null.
                            Worker.ExecuteCommand(Constants.ReversalPayment, message);
                            return;
                        }
                        //o noua tranzactie
                        Worker.ExecuteCommand(Constants.RefundPayment, null);


                    }
                    else
                    {
                        //o noua tranzactie
                        Process(null);
                    }
                    return;
                }
            }
            else 
            {
                // A reply with no results goes to a new refund, as a receipt number that is not
                // the last one does.
                Worker.NavigateToCommand(Constants.RefundPayment);
            }
        }
        private void ShowEnterReceiptNo()
        {
            var msg = new DeviceAttribute
            {
                Da = new DeviceAttributeDefinition()
                {
                    Ver = "1.0",
                    Type = (int)DaTypes.STC_TYPE_ECR_INPUT,
                    Action = (int)EcrInputActions.VT_INP_ALPHANUM,
                    Ra2T = new Ra2TDefinition
                    {
                        Ver = "1.0",
                        PayTable = 1,
                        Query = new object[]
                                        {
                                            new Query
                                            {
                                                // Asks for one alphanumeric entry under query Id 73,
                                                // bounded by Min 1 and Max 8. It uses Mode 1, unlike
                                                // the Mode 6 menus.
                                                Id = 73,
                                                Mode =1 ,
                                                Target = 1,
                                                Max = 8,
                                                Min = 1,
                                            }
                                        }
                    }
                }
                    };
            // ScriptCommandResult is set before sending, and the entry is expected back through
            // the JSON case of Process.
            Worker.State = TerminalState.ScriptCommandResult;
            Worker.SendJson(msg);
        }

        public override void Cancel(AgentResponse message)
        {
            // Any selected check is unlocked first, whichever path follows.
            var check = Worker.GetSessionObject<CheckInfo>(Constants.SelectedCheck);
            if (check != null)
            {
                UnLockCheck(check);
            }
            // A last paid check with a receipt number keeps the cashier in the admin menu even
            // when the menu has one feature. Without one, a REMEMBER_ME session first has its
            // AutoLogin object cleared and then AdminFinish ends the session.
            var checkPayed = Worker.GetSessionObject<CheckInfo>("LastCheckPaid");

            //if menu contains only one feature
            if (Worker.GetCommandConfig(Constants.CashierMenu).Settings.Features.Count == 1)
            {
                //if operation per session then log cashier after finish transaction
                if (checkPayed == null || checkPayed.ReceiptNo == null)
                {
                    if (Worker.AutoLogin == AutoLoginType.REMEMBER_ME)
                    {
                        Worker.SetSessionObject(Constants.AutoLogin,null);
                    }
                    Worker.AdminFinish();
                    return;
                }
                //else stay on admin functions 
            }
            // Reached when the menu has zero or several features, or when a paid check with a
            // receipt number exists.
            Worker.NavigateToCommand(Constants.CashierMenu);
        }
    }
}
