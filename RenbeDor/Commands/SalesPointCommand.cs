/*
 * Asks the terminal for a sales point number and records the answer before moving on to the
 * BusinessSite command. Process(null) sends a query with id 55 and marks the terminal
 * UPDATE_REQUIRED. A Device reply to that query is parsed as an integer and written to the
 * TERMINAL_SALESPOINT table with the terminal id and a timestamp. It is then set as
 * Worker.SalesPoint. Non-numeric input sends the prompt again, while certain other result ids or
 * an empty reply go straight to BusinessSite. A card-removed LocalMode result makes the worker
 * wait for the card and then show BusinessSite.
 */
using System;
using System.Linq;

using RenbeDor.Common;
using RenbeDor.Common.Enum;
using RenbeDor.Interfaces;
using RenbeDor.Models;
using RenbeDor.Models.Messages;
using CyreNor;
using RenbeDor.Models.PayAtTable;

namespace RenbeDor.Commands
{
    class SalesPointCommand : BaseCommand
    {
        /// <summary>
        /// Default Constructor
        /// </summary>
        public SalesPointCommand(string name, string step, ITerminalWorker worker, Script script)
            : base(name, step, worker, script)
        {
        }

        /// <summary>
        /// Processes (Execute) the command to do its job. It is the heart of the command that actually acts.
        /// </summary>
        /// <param name="message"></param>
        public override void Process(AgentResponse message)
        {
            if (message == null)
            {
                ShowEnterSalesPoint();
            }
            else
            {
                switch (message.Type)
                {
             
                    case MessageType.Device:
                        DeviceAttribute jsonObject = Util.GetJsonObject<DeviceAttribute>(message.Dfs13JsonReceived);
                        ProcessJson(jsonObject);
                        break;
                    case MessageType.LocalMode:
                        ProcessLocalMode(message.Dfs13LocalMode);
                        break;
                }
            }
        }

        public override void ProcessLocalMode(LocalMode msg)
        {
            // Only the card-removed result is handled, and any other local-mode result is ignored.
            if (msg.Result == (int)LocalResultCardResult.MODE_CARD_REMOVED)
            {
                Worker.State = TerminalState.WAIT_FOR_CARD_REMOVE;
                Worker.CardRemoveToScreen = "BusinessSite";
                return;
            }
        }

        private void ProcessJson(DeviceAttribute msg)
        {
            if (msg.Da?.T2Ra != null && msg.Da.T2Ra.Results != null && msg.Da.T2Ra.Results.Any())
            {
                ResultItem result = msg.Da.T2Ra.Results.First();

                if (msg.Da.Type == 998 && msg.Da.Action == 3)
                {
                    // Id 55 is the query id sent by ShowEnterSalesPoint, so this is the answer to
                    // that prompt.
                    if (result.Id == 55)
                    {

                        int terminalSalesPoint = 0;
                        // Input that does not parse as an int, e.g. "12a", takes the else branch
                        // and shows the prompt again through Process(null).
                        if (int.TryParse(result.Value, out terminalSalesPoint))
                        {
                            terminalSalesPoint = Convert.ToInt32(result.Value);
                            if(terminalSalesPoint.ToString() !="")
                            {
                                // The row is written as a literal SQL values string. Single quotes
                                // in the terminal id are doubled, the sales point is an integer,
                                // and the time is local time in yyyy-MM-dd HH:mm:ss form.
                                PayTableDatabaseProvider.InsertIntoTable("TERMINAL_SALESPOINT",
                                "TerminalId,SalesPoint,TimeStamp", 
                                "'"+(Worker.TerminalId ?? "").Replace("'", "''")+"','"+ terminalSalesPoint.ToString()+"','"+DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")+"'");
                            }
                            // The sales point is set on the worker and navigation happens only
                            // after the row has been inserted.
                            Worker.SalesPoint = terminalSalesPoint; ;
                            Worker.NavigateToCommand("BusinessSite");
                            return;
                        }
                        else { Process(null); return; }
                    }
                }

                // These result ids skip entry and go on to BusinessSite without changing the sales
                // point.
                if (msg.Da.Type == 998 && msg.Da.Action == 3 && (result.Id == 74 || result.Id == 68 || result.Id == 70))
                {
                    Worker.NavigateToCommand("BusinessSite");
                    return;
                }
            }
            else if (msg.Da?.Type == 998 && msg.Da.Action == 3)
            {
                // A type 998, action 3 reply with no results also moves on to BusinessSite.
                Worker.NavigateToCommand("BusinessSite");
            }
        }

        private void ShowEnterSalesPoint()
        {
            DeviceAttribute message = new DeviceAttribute()
            {
                Da = new DeviceAttributeDefinition
                {
                    Ver = "1.0",
                    Type = 998,
                    Action = 3,
                    Ra2T = new Ra2TDefinition()
                    {
                        Ver = "1.0",
                        PayTable = 1,
                        Query = new Query[] {
                            new Query()
                            {
                                // The same id 55 is what ProcessJson matches the reply against,
                                // and the input is limited to 1 to 10.
                                Id = 55,
                                Mode = 1,
                                Target = 1,
                                Max = 10,
                                Min = 1
                            }
                        }
                    }
                }
            };
            // The worker is marked UPDATE_REQUIRED before the prompt is sent.
            Worker.State = TerminalState.UPDATE_REQUIRED;
            Worker.SendJson(message);
        }
    }
}
