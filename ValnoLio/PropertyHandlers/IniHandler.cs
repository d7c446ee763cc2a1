using System;
using System.IO;
using System.Reflection;

namespace ValnoLio.PropertyHandlers
{
    /// <summary>
    /// Reads Key=Value lines of ValnoLio.ini beside the assembly. Blank, comment (; #) and [section]
    /// lines are skipped.
    /// </summary>
    public class IniHandler
    {
        public const string IniFileName = "ValnoLio.ini";

        private readonly string _path = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), IniFileName);

        /// <summary>
        /// The value of the key, or "" when the file or the key is missing.
        /// </summary>
        public string GetIniFileEntryValueStr(string key)
        {
            if (!File.Exists(_path))
            {
                return string.Empty;
            }
            foreach (string raw in File.ReadAllLines(_path))
            {
                string line = raw.Trim();
                int eq = line.IndexOf('=');
                if (line.Length == 0 || line[0] == ';' || line[0] == '#' || line[0] == '[' || eq < 0)
                {
                    continue;
                }
                if (string.Equals(line.Substring(0, eq).Trim(), key, StringComparison.Ordinal))
                {
                    return line.Substring(eq + 1).Trim();
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// The value of the key, or -1 when it is missing or not a number.
        /// </summary>
        public int GetIniFileEntryValueInt(string key)
        {
            return int.TryParse(GetIniFileEntryValueStr(key), out int value) ? value : -1;
        }
    }
}
