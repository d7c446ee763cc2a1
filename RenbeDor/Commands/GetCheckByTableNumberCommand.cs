/*
 * Prompts the terminal for a table number, fetches that table's checks from the POS client and
 * lets the cashier pick one, locking it before passing it to the base command's check processing.
 * A null message clears the old selection and sends the table-number query with Id 75. A numeric
 * reply goes to DisplayListOfChecks, which either auto-picks a single check or sends a Type
 * 999/Action 998 list query. The reply to that list indexes into _checks. Type 998/Action 3
 * replies with Id 74, 68 or 70, or with no results, take the exit path, which either ends the
 * admin session or returns to CashierMenu. Cancel unlocks any selected check, and when the table
 * had exactly one check it takes that same exit.
 */
using RenbeDor.Common;
using RenbeDor.Common.Enum;
using RenbeDor.Interfaces;
using RenbeDor.Models;
using RenbeDor.Models.Messages;
using RenbeDor.Models.PayAtTable;
using System;
using System.Collections.Generic;
using System.Linq;

namespace RenbeDor.Commands
{
   internal class GetCheckByTableNumberCommand : BaseCommand
   {
      /// <summary>
      /// Checks for the last queried table, in display order; a picked option N maps to
      /// _checks[N-1].
      /// </summary>
      private IList<CheckInfo> _checks;
      public GetCheckByTableNumberCommand(string name, string step, ITerminalWorker worker, Script script)
         : base(name, step, worker, script)
      {
         _checks = new List<CheckInfo>();
      }

      public override void Process(AgentResponse message)
      {
         if (message == null)
         {
            // Clearing SelectedCheck on entry keeps Cancel from unlocking a check from an earlier
            // pass.
            Worker.SetSessionObject("SelectedCheck", null);
            ShowEnterTableNumber();
            return;
         }

         switch (message.Type)
         {
            case MessageType.Json:
               var dataReceived = Util.GetJsonObject<DeviceAttribute>(message.Dfs13JsonReceived);
               ProcessJson(dataReceived);
               break;
            case MessageType.LocalMode:
               ProcessLocalMode(message.Dfs13LocalMode);
               break;

         }
      }

      public override void ProcessLocalMode(LocalMode msg)
      {

         switch (msg.Result)
         {
            // Sets CashierMenu as the screen after card removal; other local results are ignored.
            case (int)LocalResultCardResult.MODE_CARD_REMOVED:
               Worker.State = TerminalState.DisplayMessage;
               Worker.CardRemoveToScreen = "CashierMenu";
               break;
         }
      }

      public override void Cancel(AgentResponse message)
      {
         // A selected check is unlocked before leaving so it is not left locked.
         var selectedCheck = Worker.GetSessionObject<CheckInfo>("SelectedCheck");
         if (selectedCheck != null)
         {
            UnLockCheck(selectedCheck);
         }

         var selectedSalesPointCheckCount = Worker.GetSessionObject<string>("SelectedSalesPointCheckCount");
         // A count of "1" means the single check was auto-picked and no list was shown, so
         // cancelling exits to CashierMenu or AdminFinish; a null or empty count reaches
         // base.Cancel.
         if (selectedSalesPointCheckCount != null && selectedSalesPointCheckCount != "" && int.Parse(selectedSalesPointCheckCount) == 1)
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
               Worker.NavigateToCommand("CashierMenu", null);
            return;
         }
         base.Cancel(message);
      }
      private void ProcessJson(DeviceAttribute msg)
      {
         if (msg.Da.T2Ra != null && msg.Da.T2Ra.Results != null && msg.Da.T2Ra.Results.Any())
         {
            var result = msg.Da.T2Ra.Results.First();

            // Id 75 matches the query sent by ShowEnterTableNumber. This branch is tested before
            // the Id 74/68/70 branch, which has the same Type and Action.
            if (msg.Da.Type == 998 && msg.Da.Action == 3 && result.Id == 75)
            {
               int tableNo = 0;

               // For example, "12" displays the checks for table 12, while "A1" fails to parse and
               // Process(null) sends the table-number prompt again.
               if (int.TryParse(result.Value, out tableNo))
               {
                  DisplayListOfChecks(Convert.ToInt32(result.Value));
               }
               else
               {
                  Process(null);
               }
            }

            else if (msg.Da.Type == 999 && msg.Da.Action == 998)
            {
               // If locking fails, the connection state decides between a connection error, which
               // also clears SelectedCheck, and a locked-check error.
               if (!LockCheck(_checks[int.Parse(result.Value) - 1]))
               {
                  if (!Worker.PosClient.IsServerConnected)
                  {
                     Worker.SetSessionObject("SelectedCheck", null);
                     ShowConnectionError();
                     return;
                  }
                  else if (Worker.PosClient.IsServerConnected)
                  {
                     ShowCheckLockedError();
                     return;
                  }
               }

               base.ProcessCheck(_checks[int.Parse(result.Value) - 1]);

            }

            else if (msg.Da.Type == 998 && msg.Da.Action == 3 && (msg.Da.T2Ra.Results[0].Id == 74 || msg.Da.T2Ra.Results[0].Id == 68 || msg.Da.T2Ra.Results[0].Id == 70))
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
                  Worker.NavigateToCommand("CashierMenu", null);

               return;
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
               Worker.NavigateToCommand("CashierMenu", null);

            return;
         }
      }

      private void ShowEnterTableNumber()
      {
         var deviceAttribute = new DeviceAttribute
         {
            Da =
                new DeviceAttributeDefinition
                {
                   Ver = "1.0",
                   Type = 998,
                   Action = 3,
                   Ra2T = new Ra2TDefinition
                   {
                      Ver = "1.0",
                      PayTable = 1,
                      Query =
                        new[]
                        {
                           new Query{ 
                              Id = 75, Mode = 1, Target = 1, Max = 8, Min=1
                           }
                        }
                   }
                }
         };
         // The EnterTableNumber state is set before the query is sent, so the reply is handled in
         // that state.
         Worker.State = TerminalState.EnterTableNumber;
         Worker.SendJson(deviceAttribute);
      }

      /// <summary>
      /// In this class, this method is called only from DisplayListOfChecks when exactly one check
      /// was returned.
      /// </summary>
      private void ProcessCheck(ResultItem result)
      {
         // If nothing has been loaded yet, the call returns without locking anything.
         if (_checks.Count == 0)
         {
            return;
         }

         if (!LockCheck(_checks[int.Parse(result.Value) - 1]))
         {
            if (!Worker.PosClient.IsServerConnected)
            {
               Worker.SetSessionObject("SelectedCheck", null);
               ShowConnectionError();
               return;
            }
            else if (Worker.PosClient.IsServerConnected)
            {
               ShowCheckLockedError();
               return;
            }
         }

         // The base method receives the check only after the lock has succeeded.
         base.ProcessCheck(_checks[int.Parse(result.Value) - 1]);
      }

      private void DisplayListOfChecks(int tableNo)
      {
         var cashierId = Worker.GetSessionObject<string>("CashierId");

         // Without a CashierId in the session, nothing is queried or displayed.
         if (string.IsNullOrEmpty(cashierId))
         {
            return;
         }

         var sessionId = Worker.GetSessionObject<string>("SessionId");
         // The session's SessionId is passed along with the table number; a null result is handled
         // like an empty list below.
         _checks = Worker.PosClient.GetCheckByTableNumber(cashierId, Worker.SalesPoint.ToString(),
             tableNo, Worker.TerminalId, Worker.CurrencyCode, "0", sessionId);

         if (_checks != null && _checks.Count > 0)
         {
            // The stored count lets Cancel tell an auto-picked single check from a pick made in a
            // shown list.
            Worker.SetSessionObject("SelectedSalesPointCheckCount", _checks.Count.ToString());

            if (_checks.Count == 1)
            {
               // A lone check skips the list and is locked as option "1".
               ProcessCheck(new ResultItem { Id = 1, Value = "1" });
               return;
            }

            var deviceAttribute = new DeviceAttribute
            {
               Da =
                   new DeviceAttributeDefinition
                   {
                      Ver = "1.0",
                      Type = 999,
                      Action = 998,
                      Ra2T = new Ra2TDefinition
                      {
                         Ver = "1.0",
                         PayTable = 1,
                         Query =
                           new[]
                           {
                              new Query
                              {
                                 // Unlike the by-name list, each option shows only the check's
                                 // Text, without a receipt number.
                                 Id = 1,
                                 Time = 0,
                                 Numbering = 0,
                                 Mode = 6,
                                 Target = 1,
                                 Title = GetTranslatedMessage(Script.Commands[Name].Settings.Messages),
                                 Options = _checks.Select(x => x.Text).ToArray()
                              }
                           }

                      }
                   }
            };
            Worker.State = TerminalState.Input;
            Worker.SendJson(deviceAttribute);
         }
         else
         {
            // When no checks are found, a live server connection gives the no-checks screen and a
            // lost connection gives a connection error.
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
   }
}
