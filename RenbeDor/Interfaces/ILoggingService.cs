/*
 * Logging contract with a level, info, error and debug writers, and a Path; implementations are
 * disposable.
 */
using System;
using RenbeDor.Models;

namespace RenbeDor.Interfaces
{
    public interface ILoggingService : IDisposable
    {
        LogLevel Level { get; }
        void Info(string message);
        void Error(string message, Exception ex);
        void Debug(string message);
        string Path { get; }
    }
}
