/*
 * Looks up an existing POS check by a number the cashier types, locks it and passes it to the base
 * check handling. Process(null) unlocks any previously selected check, clears the selection and
 * shows the check-number prompt. The terminal reply then goes through ProcessJson to ProcessCheck.
 * A reply naming free sale, free sale refund or refund by transaction, or one with no results,
 * leaves for the cashier menu or ends the session.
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
    class GetCheckByIdCommand : BaseCommand
    {
        /// <summary>
        /// Holds the check returned by the most recent lookup; each lookup overwrites it, with null
        /// when nothing is found.
        /// </summary>
        private CheckInfo _check;

        public GetCheckByIdCommand(string name, string step, ITerminalWorker worker, Script script)
            : base(name, step, worker, script)
        { }

        public override void Process(AgentResponse message)
        {
            if (message == null)
            {
                // The previous check is unlocked on the POS before the selection is cleared, so
                // starting over does not leave it locked.
                CheckInfo previousCheck = Worker.GetSessionObject<CheckInfo>("SelectedCheck");
                if (previousCheck != null)
                {
                    UnLockCheck(previousCheck);
                }

                //Reset selected check
                Worker.SetSessionObject("SelectedCheck", null);

                ShowEnterCheckId();
            }
            else
            {
                switch (message.Type)
                {
                    case MessageType.DeviceAttribute:
                        var deviceAttributeMsg = Util.GetJsonObject<DeviceAttribute>(message.Dfs13JsonReceived);
                        ProcessJson(deviceAttributeMsg);
                        break;
                    case MessageType.LocalMode:
                        ProcessLocalMode(message.Dfs13LocalMode);
                        break;
                }
            }
        }

        /// <summary>
        /// Only a user abort is handled: the worker moves to cancelling, and the cashier menu is
        /// set as the screen after card removal. Any other local-mode result is ignored, because
        /// this override does not call the base handler.
        /// </summary>
        public override void ProcessLocalMode(LocalMode msg)
        {
            if (msg.Result == (int)PinpadResultCodes.PINPAD_USERABORTED)
            {
                Worker.State = TerminalState.CancellingTransaction;
                Worker.CardRemoveToScreen = "CashierMenu";
                return;
            }
        }

        private void ProcessJson(DeviceAttribute msg)
        {
            if (msg.Da.T2Ra != null && msg.Da.T2Ra.Results != null && msg.Da.T2Ra.Results.Any())
            {
                ResultItem result = msg.Da.T2Ra.Results.First();
                if (msg.Da.Type == 998 && msg.Da.Action == 3 && result.Id == (int)QueryCommands.CHECKID)
                {
                    int number = 0;
                    // The Int32 parse only validates the reply. ProcessCheck gets the original
                    // string, so "00123" is looked up as typed. A non-numeric reply restarts
                    // through Process(null), which shows the prompt again.
                    if (Int32.TryParse(result.Value, out number))
                    {
                        ProcessCheck(result);
                    }
                    else
                    {
                        Process(null);
                    }
                }
                else if (msg.Da.Type == 998 && msg.Da.Action == 3 && 
                    (result.Id == (int)QueryCommands.FREESALE ||
                     result.Id == (int)QueryCommands.FREESALEREFUND ||
                     result.Id == (int)QueryCommands.REFUNDBYTRANSACTION))
                {
                    // If the cashier menu has exactly one feature, the session ends instead of
                    // showing the menu, and under REMEMBER_ME the remembered AutoLogin id is
                    // cleared first. A first result with any other id does nothing.
                    if (Worker.GetCommandConfig("CashierMenu").Settings.Features.Count == 1)
                    {
                        if (Worker.AutoLogin == AutoLoginType.REMEMBER_ME)
                        {
                            Worker.SetSessionObject("AutoLogin", null);
                        }
                        Worker.AdminFinish();
                    }
                    else
                    {
                        Worker.NavigateToCommand("CashierMenu");
                    }
                }
            }
            else if (msg.Da.Type == 998 && msg.Da.Action == 3)
            {
                if (Worker.GetCommandConfig("CashierMenu").Settings.Features.Count == 1)
                {
                    if (Worker.AutoLogin == AutoLoginType.REMEMBER_ME)
                    {
                        Worker.SetSessionObject("AutoLogin", null);
                    }
                    Worker.AdminFinish();
                }
                else
                {
                    Worker.NavigateToCommand("CashierMenu");
                }
            }
        }

        /// <summary>
        /// Shows the CHECKID prompt (Min 1, Max 8) and sets the worker to wait for the reply.
        /// </summary>
        private void ShowEnterCheckId()
        {
            RenbeDor.Models.Messages.DeviceAttribute deviceAttributeMsg = new RenbeDor.Models.Messages.DeviceAttribute()
            {
                Da = new RenbeDor.Models.Messages.DeviceAttributeDefinition()
                {
                    Ver = "1.0",
                    Type = 998,
                    Action = 3,
                    Ra2T = new RenbeDor.Models.Messages.Ra2TDefinition()
                    {
                        Ver = "1.0",
                        PayTable = 1,
                        Query = new dynamic[]
                       {
                            new Query()
                            {
                                Id = (int)QueryCommands.CHECKID,
                                Mode = 1,
                                Target = 1,
                                Max = 8,
                                Min = 1
                            }
                       }
                    }
                }
            };

            Worker.State = TerminalState.WaitingForResult;
            Worker.SendJson(deviceAttributeMsg);
        }

        private void ProcessCheck(ResultItem result)
        {
            String checkNumber = result.Value;

            //Validate if cashier is logged in
            var cashierId = Worker.GetSessionObject<string>("CashierId");
            // With no logged-in cashier the lookup is skipped, and no error or prompt is sent.
            if (String.IsNullOrEmpty(cashierId))
            { 
                return;
            }

            //Request check by id
            var sessionId = Worker.GetSessionObject<string>("SessionId");
            _check = Worker.PosClient.GetCheckById(cashierId, Worker.SalesPoint.ToString(), Worker.TerminalId, Worker.CurrencyCode, checkNumber, sessionId);

            if (_check == null) //Check not found or server connection error
            {
                // The connection flag read after the failed call picks between the not-found
                // screen and the connection-error screen.
                if (Worker.PosClient.IsServerConnected)
                {
                    ShowNoChecksFound();
                }
                else
                {
                    ShowConnectionError();
                }
            }
            else
            {
                // A check found by id records a count of "3", where the free-sale commands record
                // "1".
                Worker.SetSessionObject("SelectedSalesPointCheckCount", "3");

                // If the lock fails while disconnected, the selection is also cleared. If it fails
                // while connected, only the locked-check error is shown.
                if (!LockCheck(_check))
                {
                    if (!Worker.PosClient.IsServerConnected)
                    {
                        Worker.SetSessionObject("SelectedCheck", null);
                        ShowConnectionError();
                    }
                    else
                    {
                        ShowCheckLockedError();
                    }
                    return;
                }

                // Only a check that was both found and locked reaches the base processing.
                base.ProcessCheck(_check);
            }
        }
    }
}
