/*
 * Fetches the cashier's open checks from the POS client, shows them on the terminal as a pick list
 * and locks the chosen check before handing it to the base command's check processing. A null
 * message starts the flow by clearing any earlier selection and querying checks, and a single
 * check is picked automatically without showing the list. Terminal replies then arrive as JSON:
 * ProcessJson sends a list pick to ProcessCheck and sends a Type 998/Action 3 reply to the exit
 * path. The exit path either ends the admin session or returns to CashierMenu. _checks links the
 * displayed list to the later pick, and Cancel releases any lock and uses the stored check count
 * to choose its exit.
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
   internal class GetCheckByNameCommand : BaseCommand
   {
      /// <summary>
      /// Checks from the last POS query, in display order, so a picked option N maps to
      /// _checks[N-1]; it starts empty so ProcessCheck returns early before any query has run.
      /// </summary>
      private IList<CheckInfo> _checks;
      private int _pickedOptionNumber;
      public GetCheckByNameCommand(string name, string step, ITerminalWorker worker, Script script)
         : base(name, step, worker, script)
      {
         _checks = new List<CheckInfo>();
      }

      public override void Process(AgentResponse message)
      {
         // A null message means the command is being entered, so the old SelectedCheck is cleared
         // first and Cancel will not unlock a stale check.
         if (message == null)
         {
            Worker.SetSessionObject("SelectedCheck", null);
            ShowListOfChecksByName();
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
            // Sets CashierMenu as the screen to show once the card is removed; every other local
            // result is ignored.
            case (int)LocalResultCardResult.MODE_CARD_REMOVED:
               Worker.State = TerminalState.DisplayMessage;
               Worker.CardRemoveToScreen = "CashierMenu";
               break;
         }
      }

      private void ProcessJson(DeviceAttribute msg)
      {
         if (msg.Da.T2Ra != null && msg.Da.T2Ra.Results != null && msg.Da.T2Ra.Results.Any())
         {
            var result = msg.Da.T2Ra.Results.First();

            // Only the first result is read; Id 1 matches the query Id that ShowListOfChecksByName
            // sends, so Value holds the picked option number.
            if (msg.Da.Type == 999 && msg.Da.Action == 998 && result.Id == 1)
            {
               ProcessCheck(result);
            }

            else if (msg.Da.Type == 998 && msg.Da.Action == 3 && (msg.Da.T2Ra.Results[0].Id == 74 || msg.Da.T2Ra.Results[0].Id == 68 || msg.Da.T2Ra.Results[0].Id == 70))
            {
               // With exactly one CashierMenu feature, the session ends through AdminFinish
               // instead of navigating to that menu, and a remember-me auto-login is cleared
               // first.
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

      private void ShowListOfChecksByName()
      {
         var cashierId = Worker.GetSessionObject<string>("CashierId");

         // With no CashierId in the session, nothing is queried or sent and the terminal keeps its
         // current state.
         if (string.IsNullOrEmpty(cashierId))
         {
            return;
         }


         // The result replaces _checks and may be null, which the next check treats like an empty
         // list.
         _checks = Worker.PosClient.GetChecksByName(cashierId, Worker.SalesPoint.ToString(), Worker.TerminalId,
             Worker.CurrencyCode, string.Empty);
         if (_checks != null && _checks.Count > 0)
         {
            // Cancel reads this count: a value of "1" means the list was never shown, so
            // cancelling leaves the command instead of calling base.Cancel.
            Worker.SetSessionObject("SelectedSalesPointCheckCount", _checks.Count.ToString());

            if (_checks.Count == 1)
            {
               // A single check is chosen by synthesising option "1", so ProcessCheck locks
               // _checks[0] directly.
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
                                 // Each option is formatted as "Text (ReceiptNo)"; for example,
                                 // Text "Bar" with ReceiptNo 1042 gives "Bar (1042)".
                                 Id = 1,
                                 Time = 0,
                                 Numbering = 0,
                                 Mode = 6,
                                 Target = 1,
                                 Title = GetTranslatedMessage(Script.Commands[Name].Settings.Messages),
                                 Options = _checks.Select(x => string.Format("{0} ({1})", x.Text, x.ReceiptNo)).ToArray()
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
            // An empty result gets a different screen depending on whether the POS server is still
            // connected.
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

      private void ProcessCheck(ResultItem result)
      {
         if (_checks.Count == 0)
         {
            return;
         }

         // If locking fails, a lost connection clears the selection and shows a connection error,
         // and a live connection shows the locked-check error; in both cases the check is not
         // passed on.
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

         // The option is 1-based; for example, Value "3" is stored as 3 and passes _checks[2] to
         // the base.
         _pickedOptionNumber = int.Parse(result.Value);
         base.ProcessCheck(_checks[int.Parse(result.Value) - 1]);
      }

      private void ShowError()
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
                              // A reply to this Id 70 query is routed by ProcessJson to the exit
                              // branch.
                              Id = 70, Mode = 5, Target=1, Max = 8, Min=1, Time = 30
                           }
                        }
                   }
                }
         };
         Worker.State = TerminalState.Error;
         Worker.SendJson(deviceAttribute);
      }

      public override void Cancel(AgentResponse message)
      {
         // The selected check is unlocked first so cancelling does not leave it held.
         var selectedCheck = Worker.GetSessionObject<CheckInfo>("SelectedCheck");
         if (selectedCheck != null)
         {
            UnLockCheck(selectedCheck);
         }

         var selectedSalesPointCheckCount = Worker.GetSessionObject<string>("SelectedSalesPointCheckCount");
         // A null or empty count falls through to base.Cancel; a count of 1 takes the same
         // CashierMenu or AdminFinish exit as ProcessJson.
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
   }
}
