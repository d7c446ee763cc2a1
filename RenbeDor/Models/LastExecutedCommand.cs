/*
 * Snapshot of a terminal's latest command: its name, state, message type, enabled flag and a
 * dictionary of named session objects.
 */
using System.Collections.Generic;

namespace RenbeDor.Models
{
    public class LastExecutedCommand
    {
        public string TerminalId { get; set; }
        public bool Enabled { get; set; }
        public TerminalState State { get; set; }
        public string LastExecutedCommandName { get; set; }
        public MessageType msgType { get; set; }
        public IDictionary<string, object> SessionObjects { get; set; }
    }
}
