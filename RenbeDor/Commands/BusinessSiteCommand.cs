/*
 * Handles terminal messages for the business-site step mostly by handing them to the base command.
 * A null message and Device messages go to the base Process. Device messages then have their JSON
 * parsed into a DeviceAttribute, and ProcessJson looks at the first result of a type 998, action 3
 * reply. LocalMode messages go to the base local-mode handler, and other message types are
 * ignored.
 */
using System.Linq;

using RenbeDor.Common;
using RenbeDor.Models;
using RenbeDor.Models.Messages;
using RenbeDor.Interfaces;

namespace RenbeDor.Commands
{
    class BusinessSiteCommand : BaseCommand
    {
        /// <summary>
        /// Default Constructor
        /// </summary>
        public BusinessSiteCommand(string name, string step, ITerminalWorker worker, Script script)
            : base(name, step, worker, script)
        {
        }

        /// <summary>
        ///  Processes (Execute) the command to do its job. It is the heart of the command that actually acts.
        /// </summary>
        /// <param name="message"></param>
        public override void Process(AgentResponse message)
        {
            if (message == null)
            {
                base.Process(message);
            }
            else
            {
                switch (message.Type)
                {
                    case MessageType.Device:
                        // The base handling runs before the JSON is parsed, so anything it does
                        // with the message happens first.
                        base.Process(message);
                        DeviceAttribute jsonObject = Util.GetJsonObject<DeviceAttribute>(message.Dfs13JsonReceived);
                        ProcessJson(jsonObject);
                        break;
                    case MessageType.LocalMode:
                        base.ProcessLocalMode(message.Dfs13LocalMode);
                        break;
                }
            }
        }

        /// <summary>
        /// The incoming message is not read; cancelling always makes the worker run the Init
        /// command.
        /// </summary>
        public override void Cancel(AgentResponse message)
        {
            Worker.ExecuteCommand("Init");
        }

        private void ProcessJson(DeviceAttribute msg)
        {
            // The null-conditional chain and the Any check mean a reply with no Da, no T2Ra or an
            // empty result list is ignored.
            if (msg.Da?.T2Ra != null && msg.Da.T2Ra.Results != null && msg.Da.T2Ra.Results.Any())
            {
                ResultItem result = msg.Da.T2Ra.Results.First();

                if (msg.Da.Type == 998 && msg.Da.Action == 3)
                {
                    switch (result.Id)
                    {
                    }
                }
            }
        }
    }
}
