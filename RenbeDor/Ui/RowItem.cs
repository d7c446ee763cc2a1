/*
 * Row shape the grid binds to, with one column per property.
 */
using System.Collections.Generic;
using RenbeDor.Models;

namespace RenbeDor.Ui
{
    /// <summary>
    /// Helper class for the gridview template
    /// </summary>
    internal class RowItem
    {
        public string TerminalId { get; set; }
        public bool Enabled { get; set; }
        public TerminalState State { get; set; }
        public string LastExecutedCommand { get; set; }
        /// <summary>
        /// Read by UpdateDetails to fill the details text box.
        /// </summary>
        public IDictionary<string, object> SessionObjects { get; set; }
    }
}
