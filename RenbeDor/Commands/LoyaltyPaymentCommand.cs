/*
 * Runs a loyalty step at the terminal. A call with no message asks the terminal for card info, and
 * the reply goes with the selected check to the POS server to change the amount due. Process
 * routes each terminal message by type. Worker.State is set before each send and decides whether a
 * JSON reply is read as card info or as a device attribute answer. A successful change shows the
 * new amount as a one-question screen; otherwise the check is unlocked and the flow moves to
 * Payment or the cashier menu.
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
    internal partial class LoyaltyPaymentCommand : BaseCommand
    {
        public LoyaltyPaymentCommand(string name, string step, ITerminalWorker worker, Script script)
            : base(name, step, worker, script)
        {
        }

        public override void Process(AgentResponse message)
        {
            // A null message marks the first entry into the step, so it starts the exchange
            // instead of answering one.
            if (message == null)
            {
                GetCardInfo();
                return;
            }
            switch (message.Type)
            {
                case MessageType.ProcessMsV2_JSON:
                    // GetCardInfo sets WaitForCardInfoResult before sending, so the next JSON
                    // reply is read as CardInfoMsg. JSON in any other state is read as
                    // DeviceAttribute, and message types not listed below are ignored.
                    if (Worker.State == TerminalState.WaitForCardInfoResult)
                    {
                        var info = Util.GetJsonObject<CardInfoMsg>(message.Dfs13JsonReceived);
                        ProcessJson(info);
                    }
                    else
                    {
                        var info = Util.GetJsonObject<DeviceAttribute>(message.Dfs13JsonReceived);
                        ProcessJson(info);
                    }
                    break;
                case MessageType.ProcessMsV2_ReceivedText:
                    ProcessPrintText(message.Dfs13PrintText);
                    break;
                case MessageType.ProcessMsV2_LocalMode:
                    ProcessLocalMode(message.Dfs13LocalMode);
                    break;
                case MessageType.ProcessMsV2_TerminalReady:
                    ProcessTerminalReady();
                    break;
            }

        }
        private void GetCardInfo()
        {
           
            // Requests card info with alltags "?" and Ver "1.01". The state is set before SendJson
            // so the reply is routed to ProcessJson(CardInfoMsg).
            CardInfoMsg msg = new CardInfoMsg
            {
                CI = new CardInfoMessageDefinition
                {
                    alltags = "?",
                    Ver = "1.01",
                }
            };
            Worker.State = TerminalState.WaitForCardInfoResult;
            Worker.SendJson(msg);
        }
        private void ProcessJson(DeviceAttribute msg)
        {
            if (msg.Da == null)
            {
                return;
            }
            // Any non-empty result list, whatever its content, leads to the features screen with a
            // fixed title. A DeviceAttribute with no Da or no results is dropped without changing
            // the state.
            if (msg.Da.T2Ra != null && msg.Da.T2Ra.Results != null && msg.Da.T2Ra.Results.Any())
            {
                ShowEnabledFeatures("1000 EUR");
                return;
            }
              
        }

        private void ProcessJson(CardInfoMsg msg)
        {
            // Without a check there is nothing to change or unlock, and the cashier menu follows.
            CheckInfo check = Worker.GetSessionObject<CheckInfo>(Constants.SelectedCheck);
            var cashierId = Worker.GetSessionObject<string>(Constants.CashierId);
            // A missing cashier id or sales point ends here without a server call, and
            // Worker.State stays WaitForCardInfoResult.
            if (string.IsNullOrEmpty(cashierId))
            {
                return;
            }

            var salesPoint = Worker.SalesPoint.ToString();
            if (string.IsNullOrEmpty(salesPoint))
            {
                return;
            }
            // The card info from the terminal is changed in place before it goes to ChangeAmount:
            // issuer id and PAN are overwritten with fixed values and a Loyaltyinfo block with
            // fixed fields is attached.
            var ci = msg.CI;
            ci.issid = "3";
            ci.pan = "431870******7730";
            ci.loyaltyinfo2 = new Models.Messages.Loyaltyinfo
            {
                ver = "1.0",
                mid ="60040706224950400",
                mtype = "",
                issid = "12"
            };  
                var sessionId = Worker.GetSessionObject<string>(Constants.SessionId);
            // ChangeAmount gets the check's id, PaymentDue and ReceiptNo together with the edited
            // card info and the session id. With no check the call is skipped and response stays
            // null.
            ChangeAmountResponse response = check == null ? null : Worker.PosClient.ChangeAmount(cashierId, salesPoint, Worker.TerminalId,Worker.CurrencyCode,check.Id, check.PaymentDue,ci,sessionId,check.ReceiptNo);
            // On success the check stays locked, and the new amount becomes the screen title with
            // InfoText and "Ok" as options. ShowNewAmount sets ProcessString, so the answer is
            // parsed as DeviceAttribute.
            if (response != null && response.Success)
            {
                ShowNewAmount(response.NewAmount.ToString(), new string[] { response.InfoText, "Ok" });
                return;
            }

            // A failed or skipped change unlocks the check before the flow returns to Payment.
            if (check != null)
            {
                UnLockCheck(check);
            }

            Worker.NavigateToCommand(check == null ?  "CashierMenu" : "Payment");
            Worker.State = TerminalState.ProcessString;
}

        public override void ProcessLocalMode(LocalMode msg)
        {
            // Only card removal is handled: the worker waits for the card to leave the reader and
            // then shows the cashier menu. Other local results are ignored.
            switch (msg.Result)
            {
                case (int)LocalResultCardResult.MODE_CARD_REMOVED:
                    Worker.State = TerminalState.CardRemoveFromReader;
                    Worker.CardRemoveToScreen = "CashierMenu";
                    break;
            }
        }

        /// <summary>
        /// Returns false without asking the server when the cashier id or sales point is missing.
        /// Otherwise the result is whatever PosClient.LockCheck reports for this terminal and
        /// check.
        /// </summary>
        private bool LockCheck(CheckInfo check) 
        {
            var cashierId = Worker.GetSessionObject<string>(Constants.CashierId);
            if (string.IsNullOrEmpty(cashierId))
            {
                return false;
            }
            var salesPoint = Worker.SalesPoint.ToString();
            if (string.IsNullOrEmpty(salesPoint))
            {
                return false;
            }
            return Worker.PosClient.LockCheck(cashierId, salesPoint, Worker.TerminalId, check.Id); 
        
        }

        /// <summary>
        /// Uses the same guards as LockCheck but calls PosClient.UnlockCheck. The caller in
        /// ProcessJson ignores the returned flag.
        /// </summary>
        private bool UnLockCheck(CheckInfo check)
        {
            var cashierId = Worker.GetSessionObject<string>(Constants.CashierId);
            if (string.IsNullOrEmpty(cashierId))
            {
                return false;
            }
            var salesPoint = Worker.SalesPoint.ToString();
            if (string.IsNullOrEmpty(salesPoint))
            {
                return false;
            }
            return Worker.PosClient.UnlockCheck(cashierId, salesPoint, Worker.TerminalId, check.Id);

        }
        private void ShowNewAmount(string title, string[] options)
        {
            // One query with Id 1 carries the title and options. Mode 6, Target 1 and PayTable 1
            // are the same values that ShowEnabledFeatures sends.
            var msg = new DeviceAttribute
            {
                Da = new DeviceAttributeDefinition()
                {
                    Ver = "1.0",
                    Type = (int)DaTypes.STC_TYPE_T2RACOMMAND,
                    Action = (int)DaInTypes.LINX_ACT_ECR_ACT,
                    Ra2T = new Ra2TDefinition
                    {
                        Ver = "1.0",
                        PayTable = 1,
                        Query = new object[]
                            {
                                new Query
                                {
                                    Id = 1,
                                    Time = 0,
                                    Numbering = 1,
                                    Mode =6 ,
                                    Target = 1,
                                    Title = title,
                                    Options = options
                                }
                            }
                    }

                }
            };
            // ProcessString is set before sending, so the terminal's answer to this screen is
            // parsed as DeviceAttribute in Process.
            Worker.State = TerminalState.ProcessString;
            Worker.SendJson(msg);
        }
     
        private void ShowEnabledFeatures(string title)
        {
            // Nothing is sent and the state is kept when EnabledFeatures is empty, even though the
            // options themselves are drawn from AllFeatures.
            if (EnabledFeatures.Length == 0)
            {
                return;
            }
            // Options are the translated messages of every script command whose key equals a name
            // in AllFeatures, compared ignoring case, in the order Script.Commands yields them.
            // With no match the query carries an empty option list.
            var msg = new DeviceAttribute
            {
                Da = new DeviceAttributeDefinition()
                {
                    Ver = "1.0",
                    Type = (int)DaTypes.STC_TYPE_T2RACOMMAND,
                    Action = (int)DaInTypes.LINX_ACT_ECR_ACT,
                    Ra2T = new Ra2TDefinition
                    {
                        Ver = "1.0",
                        PayTable = 1,
                        Query = new object[]
                            {
                                new Query
                                {
                                    Id = 1,
                                    Time = 0,
                                    Numbering = 1,
                                    Mode =6 ,
                                    Target = 1,
                                    Title = title,
                                    Options =Script.Commands.Where(x => AllFeatures.Any(featureName => featureName.Equals(x.Key,StringComparison.InvariantCultureIgnoreCase))).Select(x => GetTranslatedMessage(x.Value.Settings.Messages)).ToArray()
                                }
                            }
                    }

                }
            };
            Worker.State = TerminalState.ProcessString;
            Worker.SendJson(msg);
        }
    }
}
