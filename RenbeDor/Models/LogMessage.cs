/*
 * One log entry: level, text, optional exception and a timestamp held as text.
 */
using System;

namespace RenbeDor.Models
{
    public class LogMessage
    {
        public LogLevel Level { get; set; }
        public string Message { get; set; }
        public Exception Exception { get; set; }
        public string Timestamp { get; set; }
    }
}
