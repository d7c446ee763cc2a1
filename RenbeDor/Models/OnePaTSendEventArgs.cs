/*
 * Event data carrying a terminal id and an untyped payload object.
 */
using System;

namespace RenbeDor.Models
{
    public class OnePaTSendEventArgs : EventArgs
    {
        public string TerminalId { get; set; }
        public object Object { get; set; }
    }
}
