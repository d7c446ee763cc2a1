/*
 * Reads single key values from netaxept.ini in the directory of the executing assembly, through a
 * shared instance that is created on first use. Each lookup reads the whole file again, so edits
 * are picked up without a restart. Any read failure is logged and returns an empty string.
 */
namespace BaxiNetAxeptService
{
    using System;
    using System.IO;
    using System.Reflection;
    using ValnoLio.Log;

    /// <summary>
    /// operator name and operator id is set in ini file
    /// </summary>
    public class IniPropertiesHandler
    {
        #region Singleton

        private static IniPropertiesHandler _instance;

        /// <summary>
        /// Created lazily on first access. The class keeps no fields besides this one, so any
        /// instance would read the same file.
        /// </summary>
        public static IniPropertiesHandler Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new IniPropertiesHandler();
                }

                return _instance;
            }
        }

        #endregion

        public string GetPropertyValue(string iniFileKey)
        {
            string result = "";
            try
            {
                // read netaxept.ini file 
                string path = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                if (!string.IsNullOrEmpty(path))
                {
                    using (StreamReader sr = new StreamReader(Path.Combine(path, "netaxept.ini")))
                    {
                        while (sr.Peek() > -1)
                        {
                            string line = sr.ReadLine();
                            if (!string.IsNullOrEmpty(line))
                            {
                                // The match is exact and case-sensitive on "key=". If a key
                                // appears on several lines, the last one wins: "id=1" then "id=2"
                                // gives "2". A missing key returns "".
                                if (line.StartsWith(iniFileKey + "="))
                                {
                                    result = line.Substring(iniFileKey.Length + 1);
                                }
                            }
                        }

                        sr.Close();
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Msg("IniPropertiesHandler.GetPropertyValue", "GetIniFileEntry, read of file failed:" + e);
            }

            return result;
        }
    }
}
