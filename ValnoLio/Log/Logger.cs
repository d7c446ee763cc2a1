using System;
using System.IO;

namespace ValnoLio.Log
{
    /// <summary>
    /// Writes time stamped lines to a daily log file in LogDir. One lock serialises all writers.
    /// Until LogDir is set, or while it cannot be created or written, lines go to the console.
    /// </summary>
    public static class Logger
    {
        private static readonly object _lock = new object();

        public static string LogDir { get; set; }

        public static string DirectoryDelimiter { get; set; } = Path.DirectorySeparatorChar.ToString();

        public static string BaxiAgentVersion { get; set; }

        public static void Msg(string source, string text)
        {
            Write("MSG", source, text);
        }

        public static void Warn(string source, string text)
        {
            Write("WARN", source, text);
        }

        public static void Debug(string source, string text)
        {
            Write("DEBUG", source, text);
        }

        private static void Write(string level, string source, string text)
        {
            DateTime now = DateTime.Now;
            string line = now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + level + " [" + source + "] " + text;
            lock (_lock)
            {
                string dir = LogDir;
                if (!string.IsNullOrEmpty(dir))
                {
                    try
                    {
                        Directory.CreateDirectory(dir);
                        File.AppendAllText(dir.TrimEnd('/', '\\') + DirectoryDelimiter + "BaxiAgent_" + now.ToString("yyyyMMdd") + ".log",
                            line + Environment.NewLine);
                        return;
                    }
                    catch (Exception)
                    {
                        // The folder is missing and cannot be made, or is not writable: fall through.
                    }
                }
                Console.WriteLine(line);
            }
        }
    }
}
