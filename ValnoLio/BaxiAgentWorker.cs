using System;
using System.Threading;
using MultiterminalXMLHandler;

namespace ValnoLio
{
    /// <summary>
    /// The ECR side of the agent: builds the terminal table, then runs the AgentCore on its own
    /// thread. Core stays null until the core listens.
    /// </summary>
    public class BaxiAgentWorker
    {
        private AgentCore _core;

        private volatile AgentCore _readyCore;

        private Thread _workerThread;

        public AgentCore Core { get { return _readyCore; } }

        public void Run()
        {
            // The terminal link removes terminals from this table, so it must exist before Run returns.
            MultiTerminalService.CreateInstancesForMultiterminal();
            _core = new AgentCore();
            _workerThread = new Thread(() =>
            {
                _core.Start();
                _readyCore = _core;
                _core.Listen();
            });
            _workerThread.IsBackground = true;
            _workerThread.Start();
            if (Environment.UserInteractive)
            {
                Console.WriteLine("Baxi Agent main thread: Starting worker thread...");
            }
        }

        public void StopListening()
        {
            _core.StopListening();
            _workerThread.Join();
        }
    }
}
