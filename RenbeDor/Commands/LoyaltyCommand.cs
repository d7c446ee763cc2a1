/*
 * Lets the operator switch loyalty on or off from configured menu options and stores the result as
 * the global Loyalty setting. Entry with a null message, or a type 998 table touch, sends the
 * numbered option menu. The selection comes back as a 999/998 answer, is mapped to its option
 * Value and is converted to a boolean. Storing the choice, or removing the card, moves the flow to
 * the business-site step.
 */
using System;
using System.Linq;
using RenbeDor.Common;
using RenbeDor.Common.Enum;
using RenbeDor.Interfaces;
using RenbeDor.Models;
using RenbeDor.Models.Messages;
using RenbeDor.Models.PayAtTable;

namespace RenbeDor.Commands
{
    internal class LoyaltyCommand : BaseCommand
    {

        public LoyaltyCommand(string name, string step, ITerminalWorker worker, RenbeDor.Models.Script script) : base(name, step, worker, script)
        {
            
        }

        public override void Process(AgentResponse message)
        {
            if(message == null)
            {
                var salesPoint = Worker.SalesPoint.ToString();
                DisplayLoyaltyOptions(salesPoint);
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
                // Only card removal is handled; it redirects to the business-site step once the
                // card is out, and other results are dropped.
                case (int)LocalResultCardResult.MODE_CARD_REMOVED:
                    Worker.State = TerminalState.NAVIGATION_TO_COMMAND;
                    Worker.CardRemoveToScreen = Constants.BusinessSiteStep;
                    break;
            }
        }

        private void ProcessJson(DeviceAttribute msg)
        {
            // JSON without results is ignored, as is any type and action pair not matched below.
            if (msg.Da.T2Ra != null && msg.Da.T2Ra.Results != null && msg.Da.T2Ra.Results.Any())
            {
                var result = msg.Da.T2Ra.Results.First();
                switch (msg.Da.Type)
                {
                    case 998:
                        switch (msg.Da.Action)
                        {
                            case (int) DeviceAttributeAction.TOUCH:
                                if (result.Id == (int)TouchIdType.TABLE)//enter table
                                {
                                    DisplayLoyaltyOptions(result.Value);
                                }
                                break;
                        }
                        break;

                    case 999:
                        switch (msg.Da.Action)
                        {
                            case 998:
                                // Menu answers are 1-based positions in the configured options;
                                // the Value "1" turns loyalty on. A bad index throws here.
                                var value = Script.Commands[Name].Settings.Options[int.Parse(result.Value) - 1].Value;
                                // Convert.ToBoolean on the parsed integer gives false for 0 and
                                // true for any other number, so an option Value of "2" would also
                                // enable loyalty; a non-numeric Value throws.
                                OnePayAtTable.Instance.SetSettingsObject("Loyalty", Convert.ToBoolean(int.Parse(value)));
                                Worker.NavigateToCommand(Constants.BusinessSiteStep, null);
                                break;
                        }
                        break;
                }
            }
        }
        private void DisplayLoyaltyOptions(string table)
        {
            // The query sets type 999 and action 998 as numbers, the same pair ProcessJson matches
            // for a menu answer.
            var deviceAttribute   = new DeviceAttribute
            {
                Da = new DeviceAttributeDefinition
                {
                    Ver = "1.0",
                    Type = 999,
                    Action = 998,
                    Ra2T = new  Ra2TDefinition
                    {
                        Ver = "1.0",
                        PayTable = 1,
                        Query = new object[]
                        {
                            new Query()
                            {
                                Id         = 1,
                                Time       = 0,    //wait forever
                                Numbering  = 1,   //numbered list
                                Mode       = (int) QueryMode.MENU,
                                Target     = (int) QueryTargetType.DEVICE,
                                Title      = GetTranslatedMessage(Script.Commands[Name].Settings.Messages),
                                Options    = Script.Commands[Name].Settings.Options.Select(s => GetTranslatedOption(s)).ToArray()
                            }
                        }
                    }
                }
            };           

            Worker.State = TerminalState.ADMIN_AFTER_POS_C;
            Worker.SendJson(deviceAttribute);
        }
    }
    
}
