/*
 * Declares a command that adds nothing to BaseCommand, so all its behaviour comes from the base
 * class.
 */
using RenbeDor.Models;
using RenbeDor.Interfaces;

namespace RenbeDor.Commands
{
    internal class PrintSettingsCommand : BaseCommand
    {
        public PrintSettingsCommand(string name, string step, ITerminalWorker worker, Script script)
            : base(name, step, worker, script)
        { }
    }
}
