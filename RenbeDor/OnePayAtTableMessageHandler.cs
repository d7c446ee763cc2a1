/*
 * Relays pay-at-table traffic through four events. Messages are wrapped in AgentEventArgs and
 * raised towards Cynolia or the ECR, and terminal add and remove requests are raised for the
 * coordinator, which subscribes to them. Raising an event that has no subscribers does nothing.
 */
#nullable enable
using RenbeDor.Common;
using RenbeDor.Interfaces;
using RenbeDor.Models;
using ValnoLio.Log;
using System;
using System.Linq;
using System.Xml;

namespace RenbeDor
{
    public class OnePayAtTableMessageHandler : IOnePayAtTableMessageHandler
    {
        private int instanceId;

        public OnePayAtTableMessageHandler()
        {
            // A random number picked once per handler and exposed through InstanceId.
            instanceId = new Random().Next();
        }

        #region Ecr Interface

        public event EventHandler<AgentEventArgs> OnSendToCynolia;
        public event EventHandler<AgentEventArgs> OnSendToEcr;
        public event EventHandler<AgentEventArgs> OnAddTerminal;
        public event EventHandler<AgentEventArgs> OnRemoveTerminal;

        public int InstanceId
        {
            get
            {
                return this.instanceId;
            }
        }

        /// <summary>
        /// The generated JSON text is carried in the Xml property of the event args.
        /// </summary>
        public void SendJsonToCynolia(OnePaTSendEventArgs args)
        {
            var evtArgs = new AgentEventArgs
            {
                TerminalId = args.TerminalId,
                Xml = Util.GenerateSendJson(args.TerminalId, args.Object)
            };

            if (OnSendToCynolia != null)
            {
                OnSendToCynolia(this, evtArgs);
            }
        }

        /// <summary>
        /// The object's ToString text is parsed as XML before it is sent.
        /// </summary>
        public void SendXmlToCynolia(OnePaTSendEventArgs args)
        {
            var evtArgs = new AgentEventArgs
            {
                TerminalId = args.TerminalId,
                Xml = Util.ParseXmlDocument(args.Object.ToString())
            };

            if (OnSendToCynolia != null)
            {
                OnSendToCynolia(this, evtArgs);
            }
        }

        public void SendToEcr(AgentEventArgs args)
        {
            if (OnSendToEcr != null)
            {
                OnSendToEcr(this, args);
            }
        }

        /// <summary>
        /// The currency and language codes reach SetupTerminal through the event args.
        /// </summary>
        public void AddTerminal(string terminalId, string curr, string lang)
        {
            if (OnAddTerminal != null)
            {
                OnAddTerminal(this, new AgentEventArgs
                {
                    TerminalId = terminalId,
                    CurrCode = curr,
                    LangCode = lang
                });
            }
        }

        public void RemoveTerminal(string terminalId)
        {
            if (OnRemoveTerminal != null)
            {
                OnRemoveTerminal(this, new AgentEventArgs
                {
                    TerminalId = terminalId
                });
            }
        }

        /// <summary>
        /// When OnSendToEcr has more than one subscriber, this collects those whose TerminalWorker
        /// target has the terminal id from args. If there is more than one, all but the last are
        /// detached; for example, three subscriptions for T1 leave only the third. The handler is
        /// used only in the log text. Detaching goes through the singleton's MessageHandler, which
        /// is this object only when this is that handler.
        /// </summary>
        private void RemoveDuplicateSubscriptions(EventHandler<AgentEventArgs> handler, AgentEventArgs args)
        {
            if (OnSendToEcr.GetInvocationList().Length > 1)
            {
                string handlerName = handler.Method.Name;
                string handlerTargetName = handler.Target.ToString();
                string terminalId = args.TerminalId;

                var subscribedWorkers = OnSendToEcr.GetInvocationList().Select(t => (TerminalWorker)t.Target).Where(t => t.TerminalId == terminalId).ToList();

                if (subscribedWorkers.Count > 1)
                {
                    Logger.Debug("AgentCore.OnePayAtTableMessageHandler",
                        $"{subscribedWorkers.Count} Duplicate Events added for Method: {handlerName} Target: {handlerTargetName} TerminalId: {terminalId}");

                    for (int i = 0; i < subscribedWorkers.Count() - 1; i++)
                    {
                        var worker = subscribedWorkers[i];
                        OnePayAtTable.Instance.MessageHandler.OnSendToEcr -= worker.ReceiveFromCynolia;
                    }
                }
            }
        }


        #endregion
    }
}
