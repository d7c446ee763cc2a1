/*
 * Lets the operator choose a login type from the options configured for this command and stores
 * the choice as a global setting. Entry with a null message sends a numbered menu of translated
 * options. The answer arrives as JSON and is mapped back to the chosen option's Value. After the
 * choice is stored, or when the card is removed, the flow moves on to the business-site step.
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
    internal class LoginTypeCommand : BaseCommand
    {
        public LoginTypeCommand(string name, string step, ITerminalWorker worker, RenbeDor.Models.Script script) : base(
            name, step, worker, script)
        {
        }
        #region Override methods

        public override void Process(AgentResponse message)
        {
            if (message == null)
            {
                DisplayListOfLoginTypes();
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
                // Card removal sends the worker to the business-site step; other results are
                // ignored, and the base handler is not called.
                case (int)LocalResultCardResult.MODE_CARD_REMOVED:
                    Worker.State = TerminalState.NAVIGATION_TO_COMMAND;
                    Worker.CardRemoveToScreen = Constants.BusinessSiteStep;
                    break;
            }
        }

        private void ProcessJson(DeviceAttribute msg)
        {
            // Messages without results, and any type and action pair other than 999 and 998, are
            // ignored.
            if (msg.Da.T2Ra != null && msg.Da.T2Ra.Results != null && msg.Da.T2Ra.Results.Any())
            {
                var result = msg.Da.T2Ra.Results.First();
                switch (msg.Da.Type)
                {
                    case 999:
                        switch (msg.Da.Action)
                        {
                            case 998:
                                // The answer is the 1-based menu position, so "2" reads
                                // Options[1]. That option's Value must parse as an integer, and a
                                // non-numeric or out-of-range answer throws.
                                var loginType = Script.Commands[Name].Settings.Options[int.Parse(result.Value) - 1].Value;
                                OnePayAtTable.Instance.SetSettingsObject(SettingsKey.LoginType, int.Parse(loginType));
                                Worker.NavigateToCommand(Constants.BusinessSiteStep, null);
                                break;
                        }
                        break;
                }
            }
        }
        #endregion

        private void DisplayListOfLoginTypes()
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
                                Numbering = 1,//numbered list
                                Mode = (int) QueryMode.MENU,
                                Target = (int) QueryTargetType.DEVICE,
                                Title = GetTranslatedMessage(Script.Commands[Name].Settings.Messages),
                                Options = Script.Commands[Name].Settings.Options.Select(s => GetTranslatedOption(s)).ToArray()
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
