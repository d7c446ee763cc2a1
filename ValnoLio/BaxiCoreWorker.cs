/*
 * Runs BaxiCore on a thread of its own with the caller's handlers attached, and tears it down in a
 * fixed order. DoWork subscribes the handlers and then blocks inside BaxiCore.Start. StopListening
 * first raises the stop flag and removes the id handler, then stops the server and joins the
 * thread. Only after that does it remove the terminal handler, so OnHandleTerminal stays
 * subscribed while the server shuts down.
 */
using System;
using System.Threading;

namespace ValnoLio
{
    public class BaxiCoreWorker
    {
        private Worker _workerObject;

        private Thread _workerThread;

        public void Run(TerminalHandlingEvent terminalHandleEvent,
            TerminalIdReceivedEventHandler terminalIdReceivedEventHandler)
        {
            _workerObject = new Worker();
            _workerThread = new Thread(() =>
            {
                _workerObject.DoWork(terminalHandleEvent, terminalIdReceivedEventHandler);
            });

            _workerThread.Start();
            // Setting this after Start still takes effect, and a background thread does not keep
            // the process alive.
            _workerThread.IsBackground = true;
            if (Environment.UserInteractive)
            {
                Console.WriteLine("Baxi Core main thread: Starting worker thread...");
            }
        }

        /// <summary>
        /// Run must have been called first; otherwise _workerObject is null and the first call
        /// throws.
        /// </summary>
        public void StopListening()
        {
            _workerObject.RequestStop();
            BaxiCore.Instance.StopListening();
            _workerThread.Join();
            _workerObject.RemoveDelegateForTerminalHandled();
        }

        private class Worker
        {
            private TerminalHandlingEvent _terminalHandleEvent;

            private TerminalIdReceivedEventHandler _terminalIdReceivedEventHandler;

            /// <summary>
            /// Volatile, so the flag written by the stopping thread is seen by the worker's loop.
            /// </summary>
            private volatile bool _shouldStop;

            // This method will be called when the thread is started.
            public void DoWork(TerminalHandlingEvent terminalHandleEvent,
                TerminalIdReceivedEventHandler terminalIdReceivedEventHandler)
            {
                // RequestStop sets the flag before BaxiCore.StopListening releases Start, so the
                // loop normally makes a single pass. Any further pass would subscribe the handlers
                // again.
                while (!_shouldStop)
                {
                    if (Environment.UserInteractive)
                    {
                        Console.WriteLine("Baxi Core worker thread: started...");
                    }
                    _terminalHandleEvent = terminalHandleEvent;
                    _terminalIdReceivedEventHandler = terminalIdReceivedEventHandler;
                    BaxiCore.Instance.OnHandleTerminal += _terminalHandleEvent;
                    BaxiCore.Instance.OnTerminalIdReceived += _terminalIdReceivedEventHandler;
                    BaxiCore.Instance.Start();
                }

                if (Environment.UserInteractive)
                {
                    Console.WriteLine("Baxi Core worker thread: terminating gracefully.");
                }
            }

            public void RequestStop()
            {
                BaxiCore.Instance.OnTerminalIdReceived -= _terminalIdReceivedEventHandler;
                _shouldStop = true;
            }

            public void RemoveDelegateForTerminalHandled()
            {
                BaxiCore.Instance.OnHandleTerminal -= _terminalHandleEvent;
            }
        }
    }
}
