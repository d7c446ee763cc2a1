/*
 * Keeps a bounded pool of terminal objects on a thread-safe stack so they can be reused. Push
 * resets each object with Init before storing it; when the count has reached the limit, it logs
 * the refusal and drops the object. Pop returns null when the stack is empty.
 */
using System;
using System.Collections.Concurrent;
using ValnoLio.Interfaces;

namespace ValnoLio
{
    /// <summary>
    /// Helper class for temporary store of auto-connected terminal objects
    /// </summary>
    internal class AutoConnectedTerminalStack
    {
        private readonly ConcurrentStack<IAutoConnectedTerminal> _terminalStack;
        private readonly int _maxConnections;

        public int StackSize { get { return _terminalStack.Count; } }

        public AutoConnectedTerminalStack(int maxConnections)
        {
            _terminalStack = new ConcurrentStack<IAutoConnectedTerminal>();
            _maxConnections = maxConnections;
        }

        /// <summary>
        /// Returns null both when the stack is empty and when another thread takes the last item
        /// between the Count check and TryPop. Callers must treat null as "nothing pooled".
        /// </summary>
        public IAutoConnectedTerminal Pop()
        {
            if (_terminalStack.Count > 0)
            {
                IAutoConnectedTerminal item;
                if (!_terminalStack.TryPop(out item))
                {
                    return null;
                }
                return item;
            }
            return null;
        }

        public void Push(IAutoConnectedTerminal item)
        {
            if (item == null)
            {
                throw new ArgumentNullException("Cannot add null object to socket stack");
            }

            // The count check and the push are separate steps, so the limit is compared against
            // the count seen at the time of the check. A refused item is neither reset nor closed.
            if (_terminalStack.Count >= _maxConnections)
            {
                Log.Logger.Msg("AutoConnectedTerminalStack.Push", "TerminalStack maximum capacity reached");
                return;
            }

            item.Init();
            _terminalStack.Push(item);
        }
    }
}
