/*
 * Loads pay-at-table scripts by deserializing JSON files from a Scripts folder beside the running
 * assembly, and returns an empty list when that folder cannot be found.
 */
using RenbeDor.Interfaces;
using RenbeDor.Models;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace RenbeDor
{
    internal class ScriptManager : IScriptManager
    {
        /// <inheritdoc />
        public IList<Script> LoadScripts(string scriptName)
        {
            var scripts = new List<Script>();

            string? folderLoc = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            if (string.IsNullOrEmpty(folderLoc))
                return scripts;

            var scriptsDir = new DirectoryInfo(Path.Combine(folderLoc, "Scripts"));

            if (!scriptsDir.Exists)
            {
                return scripts;
            }

            // GetFiles treats the name as a search pattern, so a wildcard name can load several
            // scripts, while a plain name loads at most one.
            foreach (var scriptFile in scriptsDir.GetFiles(scriptName))
            {
                scripts.Add(JsonConvert.DeserializeObject<Script>(File.ReadAllText(scriptFile.FullName)));
            }

            return scripts;
        }
    }
}
