/*
 * Logging settings pairing a path with a LogLevel.
 */
namespace RenbeDor.Models
{
    public class LogConfig
    {
        public string Path { get; set; }
        public LogLevel Level { get; set; }
    }
}
