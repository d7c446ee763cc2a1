using RenbeDor.Interfaces;
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using RenbeDor.Models;
using System.Collections.Concurrent;

namespace RenbeDor
{
    public class LoggingService : ILoggingService, IDisposable
    {
        public LogLevel Level { get { return _level; } }

        public string Path { get { return _path; } }

        private readonly LogLevel _level;

        private readonly string _path;

        private readonly bool _writeToConsole;

        private readonly BlockingCollection<LogMessage> _queue;

        private Task _consumer;

        public LoggingService(string path, LogLevel level, bool writeToConsole)
        {
            _level = level;
            _path = path;
            _writeToConsole = writeToConsole;
            _queue = new BlockingCollection<LogMessage>();

            StartLogging();
        }

        #region ILoggingService interface

        /// <summary>
        /// Logs a message with Info log level
        /// </summary>
        /// <param name="message"></param>
        public void Info(string message)
        {
            if (_level <= LogLevel.Info)
            {
                _queue.Add(new LogMessage { Level = LogLevel.Info, Message = message, Timestamp = DateTime.Now.TimeOfDay.ToString() });
            }
        }

        /// <summary>
        /// Logs a message with Error log level
        /// </summary>
        /// <param name="message"></param>
        public void Error(string message, Exception ex)
        {
            if (_level <= LogLevel.Error)
            {
                _queue.Add(new LogMessage { Level = LogLevel.Error, Message = message, Exception = ex, Timestamp = DateTime.Now.TimeOfDay.ToString() });
            }
        }

        /// <summary>
        /// Logs a message with Debug log level
        /// </summary>
        /// <param name="message"></param>
        public void Debug(string message)
        {
            if (_level <= LogLevel.Debug)
            {
                _queue.Add(new LogMessage { Level = LogLevel.Debug, Message = message, Timestamp = DateTime.Now.TimeOfDay.ToString() });
            }
        }

        #endregion ILoggingService interface

        public void Dispose()
        {
            // The consumer writes what is still queued and ends before the collection is disposed.
            _queue.CompleteAdding();
            _consumer.Wait();
            _queue.Dispose();
        }

        private void StartLogging()
        {
            _consumer = Task.Factory.StartNew(() =>
            {
                foreach (var message in _queue.GetConsumingEnumerable())
                {
                    try
                    {
                        var fileName = getFileName();
                        var path = System.IO.Path.Combine(_path, fileName);
                        using (StreamWriter sw = File.AppendText(path))
                        {
                            switch (message.Level)
                            {
                                case LogLevel.Debug:
                                    Log(sw, string.Format("[Debug] - {0} - {1}", message.Timestamp, message.Message));
                                    break;

                                case LogLevel.Error:

                                    // An error without an exception is written once, with empty
                                    // exception parts.
                                    Exception ex = message.Exception;
                                    do
                                    {
                                        sw.WriteLine("[Error] - {0} - {1} \n {2} \n {3}", message.Timestamp, message.Message, ex?.Message, ex?.StackTrace);
                                        ex = ex?.InnerException;
                                    }
                                    while (ex != null);
                                    break;

                                case LogLevel.Info:
                                    Log(sw, string.Format("[Info] - {0} - {1}", message.Timestamp, message.Message));
                                    break;
                            }
                        }
                    }
                    catch (Exception)
                    {
                        // A message that cannot be written (file locked, folder missing) is
                        // dropped; the next one is tried again.
                    }
                }
            });
        }

        private String getFileName()
        {
            return String.Format("{0}_{1:yyyy_MM_dd}.log", OnePayAtTable.Instance.EcrId, DateTime.Now);
        }

        private void Log(StreamWriter sw, string message)
        {
            sw.WriteLine(message);
            sw.Flush();
            if (_writeToConsole)
                Console.WriteLine(OnePayAtTable.Instance.EcrId + " " + message);
        }
    }
}
