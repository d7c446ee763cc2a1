/*
 * Lets a cashier pick an open check for the terminal's sales point and passes the chosen check to
 * the shared check handling in BaseCommand. A null message starts the step. DisplayListOfChecks
 * asks the POS client for the cashier's checks and keeps them in _checks; it then either processes
 * a lone check at once or sends a menu of check texts. The terminal's menu answer comes back
 * through Process and ProcessJson as a 1-based position into _checks, and that check is locked
 * before it is processed. Cancel unlocks any check stored under the SelectedCheck session key and
 * uses the stored check count to decide where to return.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RenbeDor.Common;
using RenbeDor.Common.Enum;
using RenbeDor.Interfaces;
using RenbeDor.Models;
using RenbeDor.Models.Messages;
using RenbeDor.Models.PayAtTable;

namespace RenbeDor.Commands
{
    internal class GetChecksByTableCommand : BaseCommand
    {
        /// <summary>
        /// Session key that Cancel reads to find a check to unlock; it is cleared here when locking
        /// fails because the server is unreachable.
        /// </summary>
        private const string SELECTED_CHECK = "SelectedCheck";
        /// <summary>
        /// Starts empty and is replaced by each lookup result, which may be null; menu answers
        /// index into it as position minus one.
        /// </summary>
        private IList<CheckInfo> _checks;

        public GetChecksByTableCommand(string name, string step, ITerminalWorker worker, RenbeDor.Models.Script script) : base(
            name, step, worker, script)
        {
            _checks = new List<CheckInfo>();
        }

        #region Override methods

        public override void Process(AgentResponse message)
        {
            // A null message marks entry into the step, so the check list is loaded for the
            // worker's sales point; message types other than JSON and local mode are ignored.
            if (message == null)
            {
                var salesPoint = Worker.SalesPoint.ToString();
                DisplayListOfChecks(salesPoint);
                return;
            }

            switch (message.Type)
            {
                case MessageType.JSON_DATA:
                    var jsonObject = Util.GetJsonObject<DeviceAttribute>(message.Dfs13JsonReceived);
                    ProcessJson(jsonObject);
                    break;

                case MessageType.LOCAL_MODE:
                    ProcessLocalMode(message.Dfs13LocalMode);
                    break;
            }
        }

        public override void ProcessLocalMode(LocalMode msg)
        {
            switch (msg.Result)
            {
                // Only card removal is handled: the worker is set to navigate and to land on the
                // cashier menu once the card is out, and other results are dropped without calling
                // the base handler.
                case (int)LocalResultCardResult.MODE_CARD_REMOVED:
                    Worker.State = TerminalState.NAVIGATION_TO_COMMAND;
                    Worker.CardRemoveToScreen = Constants.CashierMenuStep;
                    break;
            }
        }

        private void ProcessJson(DeviceAttribute msg)
        {
            // Branches are tried in order: a table touch reloads the list, a 999/998 answer
            // selects a check, and any other type 998 message with results leaves the step.
            if (msg.Da.T2Ra != null && msg.Da.T2Ra.Results != null && msg.Da.T2Ra.Results.Any())
            {
                var result = msg.Da.T2Ra.Results.First();
                if (msg.Da.Type == 998 && msg.Da.Action == (int) DeviceAttributeAction.TOUCH && result.Id == (int) TouchIdType.TABLE)//enter table
                {
                    DisplayListOfChecks(result.Value);
                    return;
                }

                if (msg.Da.Type == 999 && msg.Da.Action == 998)
                {
                    // The answer is a 1-based menu position, so "2" selects _checks[1], and a
                    // non-numeric or out-of-range value throws. If locking fails and the server
                    // connection is lost, the selected check is cleared and a connection error is
                    // shown; otherwise the check is reported as locked.
                    if (!LockCheck(_checks[int.Parse(result.Value) - 1]))
                    {
                        if (!Worker.PosClient.IsServerConnected)
                        {
                            Worker.SetSessionObject(SELECTED_CHECK, null);
                            ShowConnectionError();
                            return;
                        }

                        ShowCheckLockedError();
                        return;
                    }
                    base.ProcessCheck(_checks[int.Parse(result.Value) - 1]);
                    return;
                }

                // With a single cashier-menu feature there is no menu to go back to, so a
                // remembered auto-login is cleared and the admin session ends; otherwise the
                // cashier menu is shown.
                if (msg.Da.Type == 998)
                {
                    var commandSetting = Worker.GetCommandConfig(Constants.CashierMenuStep);
                    if (commandSetting.Settings.Features.Count == 1)//single feature, open directly "Open Check"
                    {
                        if (Worker.AutoLogin == AutoLoginType.REMEMBER_ME)
                        {
                            Worker.SetSessionObject(Constants.AutoLogin, null);
                        }
                        Worker.AdminFinish();
                    }
                    else//multiple features available, navigate TO CashierMenu
                    {
                        Worker.NavigateToCommand(Constants.CashierMenuStep, null);
                    }
                }
            }
            else
            {
                // With no results, only a type 998 touch is acted on, and it returns to the
                // cashier menu.
                switch (msg.Da.Type)
                {
                    case 998://singlefeature, nothing to enter, cashier cancel
                        switch (msg.Da.Action)
                        {
                            case (int) DeviceAttributeAction.TOUCH:
                                Worker.NavigateToCommand(Constants.CashierMenuStep, null);
                                break;
                        }

                        break;
                }
            }
        }
        #endregion

        /// <summary>
        /// Sends a numeric entry query that accepts 1 to 8 digits, with the worker in the
        /// personalization state.
        /// </summary>
        private void ShowEnterTableName()
        {
            var deviceAttribute = new DeviceAttribute
            {
                Da = new DeviceAttributeDefinition
                {
                    Ver = "1.0", 
                    Type = (int) MessageDirectionType.PosSrv, 
                    Action = (int) DeviceAttributeAction.TOUCH,
                    Ra2T = new Ra2TDefinition
                    {
                        Ver = "1.0", 
                        PayTable = 1, 
                        Query = new object[]
                        {
                            new Query
                            {
                                Id = 68, 
                                Mode = (int) QueryMode.NUMERIC , 
                                Target = (int) QueryTargetType.DEVICE , 
                                Max = 8, 
                                Min = 1 
                            }
                        }
                    }
                }
            };

            Worker.State = TerminalState.PERSONALIZATION;
            Worker.SendJson(deviceAttribute);
        }

        /// <summary>
        /// Handles the single-check case. The empty-list guard stops the index lookup, and the lock
        /// and error handling match the menu-answer path in ProcessJson.
        /// </summary>
        private void ProcessCheck(ResultItem result)
        {
            if (_checks.Count == 0)
            {
                return;
            }
            
            if (!LockCheck(_checks[int.Parse(result.Value) - 1]))
            {
                if (!Worker.PosClient.IsServerConnected)
                {
                    Worker.SetSessionObject(SELECTED_CHECK, null);
                    ShowConnectionError();
                    return;
                }

                ShowCheckLockedError();
                return;
            }
            base.ProcessCheck(_checks[int.Parse(result.Value) - 1]);
        }

        private void DisplayListOfChecks(string salesPointOrTable)
        {
            // Without a cashier id in the session, the method returns without sending anything to
            // the terminal.
            var cashierId = Worker.GetSessionObject<string>(Constants.CashierIdNameKey);
            if (String.IsNullOrEmpty(cashierId))
            {
                return;
            }

            // The salesPointOrTable passed in is not used here; the query always uses
            // Worker.SalesPoint.
            _checks = Worker.PosClient.GetChecksByTable(cashierId, Worker.SalesPoint.ToString(), Worker.TerminalId, Worker.CurrencyCode);

            // The count is stored as a string so that Cancel can tell whether the cashier had a
            // single check; it is written here only when the lookup returned at least one check.
            if (_checks != null && _checks.Count > 0)
            {
                Worker.SetSessionObject(RenbeDor.Common.Constants.SelectedSalesPointCheckCount, _checks.Count.ToString());
                if (_checks.Count == 1)//single check, directly process it
                {
                    // A synthetic answer of "1" maps to _checks[0], so a lone check goes through
                    // the same lock-then-process path as a menu choice.
                    ProcessCheck(new ResultItem
                    {
                        Id = 1,
                        Value = "1"
                    });
                }
                else//multiple checks, ask for selecting the check
                {
                    var deviceAttribute = new DeviceAttribute
                    {
                        Da = new DeviceAttributeDefinition
                        {
                            Ver = "1.0",
                            Type = (int) MessageDirectionType.PosWay,
                            Action = (int) DeviceAttributeAction.TOUCH_RESPONSE_POSWAY,
                            Ra2T = new Ra2TDefinition
                            {
                                Ver = "1.0",
                                PayTable = 1,
                                Query = new object[]
                                {
                                    new Query()
                                    {
                                        Id = 1,
                                        Time = 0,    //wait forever
                                        Numbering = 0,//non numbered list
                                        Mode = (int) QueryMode.MENU,
                                        Target = (int) QueryTargetType.DEVICE,
                                        Title = GetTranslatedMessage(Script.Commands[Name].Settings.Messages),
                                        Options = _checks.Select(x => x.Text).ToArray()
                                    }
                                }
                            }
                        }
                    };

                    Worker.State = TerminalState.ADMIN_AFTER_POS_C;
                    Worker.SendJson(deviceAttribute);
                }

            }
            else
            {
                // A null or empty result is shown as no checks only while the server is connected;
                // otherwise it is treated as a connection failure.
                if (Worker.PosClient.IsServerConnected)
                {
                    ShowNoChecksFound();
                }
                else
                {
                    ShowConnectionError();
                }
            }
        }

        /// <summary>
        /// Sends a timed message query with Time 30 and moves the worker to ADMIN_FEATURE_PRINT_1.
        /// </summary>
        private void ShowError()
        {
            var deviceAttribute = new DeviceAttribute
            {
                Da = new DeviceAttributeDefinition
                {
                    Ver = "1.0",
                    Type = (int) MessageDirectionType.PosSrv,
                    Action = (int) DeviceAttributeAction.TOUCH,
                    Ra2T = new Ra2TDefinition
                    {
                        Ver = "1.0",
                        PayTable = 1,
                        Query = new object[]
                        {
                            new Query()
                            {
                                Id = (int) TouchIdType.FUNCTIONS_MENU,
                                Mode = (int) QueryMode.MESSAGE_WITH_TIME,
                                Target = (int) QueryTargetType.DEVICE,
                                Max = 8,
                                Min = 1,
                                Time = 30
                            }
                        }
                    }
                }
            };

            Worker.State = TerminalState.ADMIN_FEATURE_PRINT_1;
            Worker.SendJson(deviceAttribute);
        }
        
        public override void Cancel(AgentResponse message)
        {
            // Releases the lock on the selected check, if one is stored, before leaving.
            var checkInfo = Worker.GetSessionObject<CheckInfo>(SELECTED_CHECK);
            if (checkInfo != null)
            {
                UnLockCheck(checkInfo);
            }
            
            var selectedSalesPointCheckCount = Worker.GetSessionObject<string>(Constants.SelectedSalesPointCheckCount);
            // A stored count of "1" means the lone check was processed without a menu. Cancelling
            // then returns to the cashier menu or finishes the admin session, as ProcessJson does.
            // Any other count, such as "3", or no count falls back to base.Cancel, and a
            // non-numeric value throws.
            if (selectedSalesPointCheckCount != null && selectedSalesPointCheckCount != "" && int.Parse(selectedSalesPointCheckCount) == 1)
            {
                var commandSetting = Worker.GetCommandConfig(Constants.CashierMenuStep);
                if (commandSetting.Settings.Features.Count == 1)//single feature, open directly "Open Check"
                {
                    if (Worker.AutoLogin == AutoLoginType.REMEMBER_ME)
                    {
                        Worker.SetSessionObject(Constants.AutoLogin, null);
                    }
                    Worker.AdminFinish();
                }
                else
                {
                    Worker.NavigateToCommand(Constants.CashierMenuStep, null);
                }
            }
            else
            {
                base.Cancel(message);    
            }
        }
    }
}
