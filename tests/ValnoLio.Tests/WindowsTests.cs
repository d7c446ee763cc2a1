/*
 * Tests the tray's two windows by starting them through reflection on STA background threads and
 * reaching their controls only through Invoke on each form's UI thread. Open runs the tray's start
 * method, then polls the static field holding the form until it is created and visible. WaitFor
 * retries through the InvalidOperationException thrown while a handle is rebuilt. Click fills text
 * boxes named "Txt" plus the field name and presses a button by its text. Dispose deletes the
 * config file and the ini files of ids ending in 3333.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using MultiterminalXMLHandler;
using RenbeDor;
using RenbeDor.Models;
using ValnoLio.PropertyHandlers;
using ValnoLio.Xml;
using Xunit;

namespace ValnoLio.Tests
{
    /// <summary>
    /// The tray's two windows, opened on their own STA threads by the methods the tray menu calls.
    /// </summary>
    public class WindowsTests : IDisposable
    {
        private static readonly string Folder = Path.GetDirectoryName(typeof(MultiTerminalService).Assembly.Location);
        private static readonly string ConfigFile = Path.Combine(Folder, "MultiterminalConfig.xml");
        private static readonly string IniFolder = Path.Combine(Folder, "BaxiIniFiles");

        static WindowsTests()
        {
            // Mono's grid now and then throws from inside its own painting, and left to Mono that
            // closes every window; an exception thrown in the program's own code still does.
            Application.ThreadException += (sender, e) =>
            {
                // A null TargetSite gives a null namespace, which also differs from the forms
                // namespace, so such an exception exits as well.
                if (e.Exception.TargetSite?.DeclaringType?.Namespace != typeof(Form).Namespace)
                {
                    Application.Exit();
                }
            };
        }

        public void Dispose()
        {
            File.Delete(ConfigFile);
            foreach (string ini in Directory.GetFiles(IniFolder, "*3333_baxi.ini"))
            {
                File.Delete(ini);
            }
        }

        /// <summary>
        /// Runs the tray menu's start method on an STA thread and gives the window once it shows.
        /// </summary>
        private static T Open<T>(string startMethod, string field) where T : Form
        {
            // A background thread, so a window left open does not keep the test process alive.
            var thread = new Thread(() => typeof(ValnoLio).GetMethod(startMethod, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null)) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            // Yields null until the form is shown, which keeps WaitFor polling.
            return (T)WaitFor(() => typeof(ValnoLio).GetField(field, BindingFlags.NonPublic | BindingFlags.Static).GetValue(null) is Form form && form.IsHandleCreated && form.Visible ? form : null);
        }

        /// <summary>
        /// Mono may make a shown window's handle anew while it loads; until then Invoke throws.
        /// </summary>
        private static object WaitFor(Func<object> found)
        {
            object result = null;
            // Polls every 50 ms for up to 20 seconds; a null result or an
            // InvalidOperationException both mean "try again".
            for (var until = DateTime.Now.AddSeconds(20); result == null && DateTime.Now < until; Thread.Sleep(50))
            {
                try
                {
                    result = found();
                }
                catch (InvalidOperationException)
                {
                }
            }
            Assert.NotNull(result);
            return result;
        }

        private static object OnUiThread(Form form, Func<object> action)
        {
            // Runs the action on the form's UI thread and hands back its result.
            return form.Invoke(action);
        }

        private static string[] GridColumn(Form form, string column)
        {
            // Sorted so the order of the grid's rows does not matter; a null cell becomes "".
            return (string[])OnUiThread(form, () => form.Controls.OfType<DataGridView>().Single().Rows.Cast<DataGridViewRow>().Select(r => Convert.ToString(r.Cells[column].Value)).OrderBy(x => x).ToArray());
        }

        /// <summary>
        /// Fills the fields given as Name=value;... and clicks the button.
        /// </summary>
        private static void Click(Form window, string button, string fields)
        {
            OnUiThread(window, () =>
            {
                foreach (string field in fields.Split(';'))
                {
                    // Each field is "Name=value", and only the text between the first and second
                    // '=' is used, so values cannot contain '=' or ';'.
                    window.Controls.Find("Txt" + field.Split('=')[0], false).Single().Text = field.Split('=')[1];
                }
                // Exactly one button must carry the given text.
                window.Controls.OfType<Button>().Single(b => b.Text == button).PerformClick();
                return null;
            });
        }

        private static Form OpenMultiterminalWindow(string config)
        {
            // Written before the table loads so the window lists these terminals.
            File.WriteAllText(ConfigFile, config);
            MultiTerminalService.CreateInstancesForMultiterminal();
            return ShowMultiterminalWindow();
        }

        /// <summary>
        /// The terminal table window once it has listed the terminals.
        /// </summary>
        private static Form ShowMultiterminalWindow()
        {
            Form window = Open<Form>("StartMultiterminalConfigWindow", "_multiterminal");
            // The grid's DataSource stays null until the window has listed the terminals.
            WaitFor(() => OnUiThread(window, () => window.Controls.OfType<DataGridView>().Single().DataSource));
            return window;
        }

        [Fact]
        public void PayAtTableWindowListsTheWorkersWithTheirState()
        {
            OnePayAtTable.FilePath = OnePayAtTable.FilePath ?? Path.GetTempPath();
            // Gives the window a worker to list; it is removed in finally.
            OnePayAtTable.Instance.MessageHandler.AddTerminal("10000001", "978", "no");
            try
            {
                Form window = Open<Form>("StartOnePayAtTableWindow", "_onePayTableWindow");
                Func<string, string> cell = column => (string)OnUiThread(window, () => window.Controls.OfType<DataGridView>().Single().Rows.Cast<DataGridViewRow>()
                    .Where(r => Convert.ToString(r.Cells["TerminalId"].Value) == "10000001").Select(r => Convert.ToString(r.Cells[column].Value)).SingleOrDefault());

                // The first poll waits for the row to appear before its cells are compared.
                WaitFor(() => cell("LastExecutedCommand"));
                Assert.Equal("Init", cell("LastExecutedCommand"));
                Assert.Equal(OnePayAtTable.Instance.TerminalWorkers.Single(w => w.TerminalId == "10000001").State.ToString(), cell("State"));
                OnUiThread(window, () => { window.Close(); return null; });
            }
            finally
            {
                OnePayAtTable.Instance.MessageHandler.RemoveTerminal("10000001");
            }
        }

        [Fact]
        public void MultiterminalWindowListsAddsEditsAndRemovesTerminals()
        {
            Form window = OpenMultiterminalWindow("<MultiBaxi><Terminal Id=\"12345678\" Name=\"Till 1\" PosId=\"0001\" Connection=\"TCP\"/></MultiBaxi>");
            // WaitFor needs a non-null result, so "" signals that the grid holds exactly the one
            // terminal.
            WaitFor(() => GridColumn(window, "Id").SequenceEqual(new[] { "12345678" }) ? "" : null);

            Func<string, string> ini = name => File.ReadAllText(Path.Combine(IniFolder, name));

            Click(window, "Add", "Id=33333333;Name=Till 3;PosId=0003;ConnectionType=TCP;SocketListener=1;SocketListenerPort=6100;ComPort=0;BaudRate=9600");
            Assert.Equal(new[] { "12345678", "33333333" }, GridColumn(window, "Id"));
            Assert.Contains("Name=\"Till 3\"", File.ReadAllText(ConfigFile));
            Assert.Contains("SocketListenerPort=6100", ini("33333333_baxi.ini"));

            Click(window, "Edit", "Name=Till Three;SocketListenerPort=6200");
            Assert.Contains("Name=\"Till Three\"", File.ReadAllText(ConfigFile));
            Assert.Contains("SocketListenerPort=6200", ini("33333333_baxi.ini"));

            // Removing needs only the id.
            Click(window, "Remove", "Id=33333333");
            Assert.DoesNotContain("33333333", File.ReadAllText(ConfigFile));
            Assert.False(File.Exists(Path.Combine(IniFolder, "33333333_baxi.ini")));
            // The backup keeps the port from the latest edit.
            Assert.Contains("SocketListenerPort=6200", ini("backup_33333333_baxi.ini"));
            Assert.Equal(new[] { "12345678" }, GridColumn(window, "Id"));
            OnUiThread(window, () => { window.Close(); return null; });
        }

        [Fact]
        public void ARowClickEmptiesTheIniFieldsSoAnEditOfTheNameKeepsTheTerminalsIni()
        {
            Form window = OpenMultiterminalWindow("<MultiBaxi/>");
            // The second add leaves its own ini values in the text boxes, including port 25028.
            Click(window, "Add", "Id=33333333;Name=Till 3;PosId=0003;ConnectionType=TCP;SocketListener=0;SocketListenerPort=0;ComPort=0;BaudRate=9600");
            Click(window, "Add", "Id=43333333;Name=Till 4;PosId=0004;ConnectionType=TCP;SocketListener=1;SocketListenerPort=25028;ComPort=0;BaudRate=9600");

            OnUiThread(window, () =>
            {
                var grid = window.Controls.OfType<DataGridView>().Single();
                int row = grid.Rows.Cast<DataGridViewRow>().Single(r => Convert.ToString(r.Cells["Id"].Value) == "33333333").Index;
                // The current cell is set first, then OnCellClick is invoked as a mouse click
                // would, raising CellClick for that row.
                grid.CurrentCell = grid.Rows[row].Cells[0];
                typeof(DataGridView).GetMethod("OnCellClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(grid, new object[] { new DataGridViewCellEventArgs(0, row) });
                return null;
            });
            // Only the name is filled; the ini checks below show the row click cleared the other
            // terminal's values from the fields.
            Click(window, "Edit", "Name=Till Three");

            string ini = File.ReadAllText(Path.Combine(IniFolder, "33333333_baxi.ini"));
            Assert.Contains("Name=\"Till Three\"", File.ReadAllText(ConfigFile));
            Assert.Contains("SocketListener=0", ini);
            Assert.Contains("SocketListenerPort=0", ini);
            OnUiThread(window, () => { window.Close(); return null; });
        }

        [Fact]
        public void ATerminalAddedInTheWindowWhileTheProgramRunsIsServedToATill()
        {
            // A free port and a log path for the agent, so the till below can reach it.
            Setting.BaxiAgentPort = Loopback.FreePort();
            Setting.BaxiAgentLogPath = OnePayAtTable.FilePath ?? Path.GetTempPath();
            // An empty table, so the terminal added in the window is the only one.
            File.WriteAllText(ConfigFile, "<MultiBaxi/>");
            var worker = new BaxiAgentWorker();
            worker.Run();
            // Waits until the worker has built its core.
            WaitFor(() => worker.Core);
            try
            {
                Form window = ShowMultiterminalWindow();
                Click(window, "Add", "Id=33333333;Name=Till 3;PosId=0003;ConnectionType=TCP;SocketListener=0;SocketListenerPort=0;ComPort=0;BaudRate=9600");
                OnUiThread(window, () => { window.Close(); return null; });

                using (TcpClient till = ServiceTests.Connect(Setting.BaxiAgentPort, "127.0.0.1"))
                {
                    // A till asking Open for 33333333 gets Dfs13TerminalReady, so the running core
                    // serves a terminal added only through the window.
                    Assert.True(XPathUtil.XmlXpathMatch(ServiceTests.Ask(till, "33333333", "<Open/>"), "/NetsResponse/Dfs13TerminalReady"));
                }
            }
            finally
            {
                worker.StopListening();
                // The program's core serves pay at table for good; this one leaves it to the other tests.
                OnePayAtTable.Instance.MessageHandler.OnSendToCynolia -= (EventHandler<AgentEventArgs>)Delegate.CreateDelegate(typeof(EventHandler<AgentEventArgs>), worker.Core, "SendToTerminal");
            }
        }
    }
}
