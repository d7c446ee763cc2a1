/*
 * Three log severities, numbered upward from Debug 0 through Info 1 to Error 2.
 */
namespace RenbeDor.Models
{
    public enum LogLevel
    {
        Debug,
        Info,
        Error
    }
}
