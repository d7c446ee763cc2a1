using System;
using System.IO;
using System.Reflection;
using RenbeDor.Interfaces;

namespace RenbeDor.PropertyHandler
{
    /// <summary>
    /// Reads payattable.ini beside the assembly: "Key = Value" lines, split at the first '=' and
    /// trimmed. The default is returned when the file, the key or the number is missing; an int
    /// setting may also be True or False (1 or 0), as a bool setting is written back.
    /// </summary>
    public class PayatTableHandler
    {
        private readonly ILoggingService _loggingService;

        public PayatTableHandler(ILoggingService loggingService = null)
        {
            _loggingService = loggingService;
        }

        public string GetPayatTableFileEntryValueStr(string key, string defaultValue)
        {
            string path = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "payattable.ini");
            if (!File.Exists(path))
            {
                _loggingService?.Debug("PayatTableHandler: no " + path + ", " + key + " = " + defaultValue);
                return defaultValue;
            }
            foreach (string line in File.ReadAllLines(path))
            {
                int i = line.IndexOf('=');
                if (i > 0 && line.Substring(0, i).Trim() == key)
                {
                    return line.Substring(i + 1).Trim();
                }
            }
            return defaultValue;
        }

        public int GetPayatTableFileEntryValueInt(string key, int defaultValue)
        {
            string text = GetPayatTableFileEntryValueStr(key, null);
            return int.TryParse(text, out int value) ? value : bool.TryParse(text, out bool boolValue) ? Convert.ToInt32(boolValue) : defaultValue;
        }
    }
}
