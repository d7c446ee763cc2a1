/*
 * Loads the list of scripts for a given script name.
 */
using System.Collections.Generic;
using RenbeDor.Models;

namespace RenbeDor.Interfaces
{
    internal interface IScriptManager
    {
        IList<Script> LoadScripts(string scriptName);
    }
}
