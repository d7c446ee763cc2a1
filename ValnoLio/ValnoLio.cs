namespace ValnoLio {
    using global::ValnoLio.Log;
    using global::ValnoLio.Miscellaneous;
    using global::MultiterminalConfiguration;
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Configuration;
    using System.Configuration.Install;
    using System.Diagnostics;
    using System.IO;
    using System.Reflection;
    using System.Runtime.InteropServices;
    using System.ServiceProcess;
    using System.Threading;
    using System.Windows.Forms;
    using global::ValnoLio.PropertyHandlers;
    using System.Runtime.CompilerServices;
    using NetsMessageConverter.Handlers;

    /// <summary>
    /// Main class
    /// </summary>
    public class ValnoLio : ServiceBase
    {
        #region Variables

        /// <summary>
        /// NotifyIcon, used to create a tray icon
        /// </summary>
        static NotifyIcon notifyIcon;

        /// <summary>
        /// The current application
        /// </summary>
        private static IntPtr processHandle;

        /// <summary>
        /// The windows shell
        /// </summary>
        private static IntPtr WinShell;

        /// <summary>
        /// The windows desktop
        /// </summary>
        private static IntPtr WinDesktop;

        /// <summary>
        /// Used to show/hide the GUI
        /// </summary>
        private static MenuItem HideMenu, RestoreMenu, MultiTerminalConfig;

        /// <summary>
        /// The baxi agent worker
        /// Used to listen for incoming messages
        /// </summary>
        private BaxiAgentWorker baw;

        /// <summary>
        /// The Baxi core worker
        /// Used when there is a "middle" software, for example POSSystem
        /// </summary>
        private BaxiCoreWorker bcw;

        /// <summary>
        /// The ini file handler
        /// Used to read the ini file
        /// </summary>
        private IniHandler inihandler;

        /// <summary>
        /// The payat table handler
        /// used when reading from the iniFile that we should be in PayAtTable mode
        /// </summary>
        private global::RenbeDor.PropertyHandler.PayatTableHandler payatTableHandler;


        /// <summary>
        /// Assigned on the configuration window's own STA thread and read from other threads, so it
        /// is volatile. Each menu click replaces it with a new window.
        /// </summary>
        private static volatile Multiterminal _multiterminal;

        /// <summary>
        /// Singleton used to store form instance.
        /// </summary>
        private static volatile RenbeDor.Ui.Main _onePayTableWindow;

        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components;

        /// <summary>
        /// The windows event log
        /// </summary>
        private System.Diagnostics.EventLog eventLog1;


        #region EventLogging

        /// <summary>
        /// Used to enable/disable WindowsEventLogging
        /// </summary>
        private bool WindowsEventLoggingEnabled = true;

        #endregion EventLogging

        #endregion Variables

        /// <summary>
        /// Initializes a new instance of the <see cref="ValnoLio"/> class.
        /// "main" method of the whole application
        /// </summary>
        /// <param name="args">The arguments</param>
        public ValnoLio(string[] args)
        {
            // This creates eventLog1 with no Source. On Windows the block below replaces it, and
            // on Linux OnStart and OnStop never write to it.
            InitializeComponent();

            if (inihandler == null)
            {
                // OnStart reads LogPath through this handler before anything else touches it, so
                // it must exist once the constructor has run.
                inihandler = new IniHandler();
            }
            if(payatTableHandler == null)
            {
                payatTableHandler = new global::RenbeDor.PropertyHandler.PayatTableHandler();
            }
            

            // A service has no console, so the title is only set when running interactively.
            if (Environment.UserInteractive)
            {
                Console.Title = Application.ProductName;
            }

            if (!Misc.IsRunningLinux())
            {
                WindowsEventLoggingEnabled = true;
                eventLog1 = new EventLog();
                try
                {
                    // SourceExists and CreateEventSource need administrator rights. Any exception
                    // here turns off Windows event logging for this session only. File logging
                    // through Logger carries on.
                    if (!EventLog.SourceExists("BaxiAgent"))
                    {
                        Logger.Msg("ValnoLio.ValnoLio", "Try to create Log source BaxiAgent");
                        EventLog.CreateEventSource("BaxiAgent", "ValnoLioLog");
                        Logger.Msg("ValnoLio.ValnoLio", "Creating log source BaxiAgent OK");
                    }


                }
                catch
                {
                    Logger.Msg("ValnoLio.ValnoLio", "Error creating Windows Event log. Start at least once as Local Administrator to create log source. Disabling event logging for this session");

                    if (Environment.UserInteractive)
                    {
                        MessageBox.Show("Error creating Windows Event log." + Environment.NewLine
                           + "Start at least once as Local Administrator to create log source. "
                           + Environment.NewLine + "Disabling event logging for this session", "Info", MessageBoxButtons.OK,
                        MessageBoxIcon.Information);
                    }
                    WindowsEventLoggingEnabled = false;
                }
                // Source and Log are set even when creating the source failed. Every write checks
                // WindowsEventLoggingEnabled first.
                eventLog1.Source = "BaxiAgent";
                eventLog1.Log = "ValnoLioLog";
            }
        }

        /// <summary>
        /// When the agent service is started
        /// </summary>
        /// <param name="args">The arguments</param>
        protected override void OnStart(string[] args)
        {
            
            // The tray icon and menu exist only in interactive mode. As a service, HideMenu and
            // RestoreMenu stay null.
            if (Environment.UserInteractive)
            {
                //Create a System Tray icon.
                //Normally baxi runs as service agent, but there is also the possibility to run in GUI mode, this is used for debugging and for BaxiClient 
                notifyIcon = new NotifyIcon();
                notifyIcon.Icon = global::ValnoLio.Properties.Resources.IconBaxiAgent;
                notifyIcon.Text = "BaxiAgent";
                notifyIcon.Visible = true;

                ContextMenu menu = new ContextMenu();

                //Menu option to hide the application window 
                HideMenu = new MenuItem("Hide", new EventHandler(Minimize_Click));
                //Menu option to show the application window
                RestoreMenu = new MenuItem("Show", new EventHandler(Maximize_Click));


                MultiTerminalConfig = new MenuItem("Multiterminal Config", new EventHandler(Open_Multiterminal_Config));

                menu.MenuItems.Add(RestoreMenu);
                menu.MenuItems.Add(HideMenu);
                menu.MenuItems.Add(MultiTerminalConfig);
                menu.MenuItems.Add(new MenuItem("OnePay@Table", new EventHandler(Open_OnePayAtTable_Config)));


                //Clean the BaxiAgent close, needed for super clean exit, otherwise the icon stays behind in tray
                menu.MenuItems.Add(new MenuItem("Exit", new EventHandler(CleanExit)));                
                notifyIcon.ContextMenu = menu;

                //Get the current out of tray handle and the window shell
                processHandle = Process.GetCurrentProcess().MainWindowHandle;
                WinShell = GetShellWindow();
                WinDesktop = GetDesktopWindow();

                //Let BaxiAgent to run trough the tray, do not show application window at startup
                ResizeWindow(false);
            }

            // Set before Logger.LogDir is assigned below.
            if (Misc.IsRunningLinux())
            {
                Logger.DirectoryDelimiter = "/";
            }
            else
            {
                Logger.DirectoryDelimiter = "\\";
            }


            Setting.BaxiAgentLogPath = inihandler.GetIniFileEntryValueStr("LogPath");
            // An empty LogPath falls back to the platform default folder.
            if (Setting.BaxiAgentLogPath == string.Empty)
            {
                if (Misc.IsRunningLinux())
                {
                    Setting.BaxiAgentLogPath = "/var/log/baxi.agent/logfiles";
                }
                else
                {
                    Setting.BaxiAgentLogPath = @"C:\baxi\logfiles";
                }
            }
            
            //set the BaxiAgent Logfile path
            Logger.LogDir = Setting.BaxiAgentLogPath;

            if (!Misc.IsRunningLinux())
            {
                // Update the service state to Start Pending.
                ServiceStatus serviceStatus = new ServiceStatus();
                serviceStatus.dwCurrentState = ServiceState.SERVICE_START_PENDING;
                // Tells the service controller to allow up to 100000 ms (100 s) before start must
                // report progress.
                serviceStatus.dwWaitHint = 100000;
                SetServiceStatus(base.ServiceHandle, ref serviceStatus);

                if (WindowsEventLoggingEnabled)
                {
                    eventLog1.WriteEntry("BaxiAgent Started");
                }

                Logger.Msg("ValnoLio.OnStart", "BAXI.Agent - Version " + Assembly.GetExecutingAssembly().GetName().Version + " <C> Example Vendor");

                Logger.BaxiAgentVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString();
            }

            // Read before the worker starts: the ECR port, and what the terminal table and the
            // terminal link read while they run. Defaults: BaxiAgentPort 6001, the others 0.
            Setting.BaxiAgentPort = inihandler.GetIniFileEntryValueInt("BaxiAgentPort");
            if (Setting.BaxiAgentPort == -1)
            {
                Setting.BaxiAgentPort = 6001;
            }
            Setting.OPIInterface = Math.Max(inihandler.GetIniFileEntryValueInt("OPIInterface"), 0);
            Setting.watchProgramFlow = Math.Max(inihandler.GetIniFileEntryValueInt("watchProgramFlow"), 0);
            Logger.Msg("ValnoLio.OnStart", "BaxiAgentPort==" + Setting.BaxiAgentPort + " OPIInterface==" + Setting.OPIInterface);

            ////Create a worker 
            baw = new BaxiAgentWorker();
            //and... start the BaxiAgent. The worker goes into a endless loop when it's starting in his own thread
            baw.Run();

            if (inihandler == null)
            {
                inihandler = new IniHandler();
            }

            // The code treats -1 as "entry not set" and swaps in a default. An explicit -1 in the
            // ini file therefore cannot be told apart from a missing entry. Defaults used here:
            // DelegateCommunication 0, BaxiCorePort 6004, LinkSendMessageDelay 10,
            // LinkMaxConnections 500, LinkTimeoutPolling 1000, LinkTimeout 5000, HandShakeTimeout
            // 10000, EnableTls 0.
            Setting.DelegateCommunication = inihandler.GetIniFileEntryValueInt("DelegateCommunication");
            if (Setting.DelegateCommunication == -1)
            {
                Setting.DelegateCommunication = 0;
            }
            Logger.Msg("ValnoLio.OnStart", "DelegateCommunication==" + Setting.DelegateCommunication);

            Setting.BaxiCorePort = inihandler.GetIniFileEntryValueInt("BaxiCorePort");
            if (Setting.BaxiCorePort == -1)
            {
                Setting.BaxiCorePort = 6004;
            }
            Logger.Msg("ValnoLio.OnStart", "BaxiCorePort==" + Setting.BaxiCorePort);

            Setting.LinkSendMessageDelay = inihandler.GetIniFileEntryValueInt("LinkSendMessageDelay");
            if (Setting.LinkSendMessageDelay == -1)
            {
                Setting.LinkSendMessageDelay = 10;
            }
            Logger.Msg("ValnoLio.OnStart", "LinkSendMessageDelay==" + Setting.LinkSendMessageDelay);

            Setting.LinkMaxConnections = inihandler.GetIniFileEntryValueInt("LinkMaxConnections");
            if (Setting.LinkMaxConnections == -1)
            {
                Setting.LinkMaxConnections = 500;
            }
            Logger.Msg("ValnoLio.OnStart", "LinkMaxConnections==" + Setting.LinkMaxConnections);

            Setting.LinkTimeoutPolling = inihandler.GetIniFileEntryValueInt("LinkTimeoutPolling");
            if (Setting.LinkTimeoutPolling == -1)
            {
                Setting.LinkTimeoutPolling = 1000;
            }
            Logger.Msg("ValnoLio.OnStart", "LinkTimeoutPolling==" + Setting.LinkTimeoutPolling);

            Setting.LinkTimeout = inihandler.GetIniFileEntryValueInt("LinkTimeout");
            if (Setting.LinkTimeout == -1)
            {
                Setting.LinkTimeout = 5000;
            }
            Logger.Msg("ValnoLio.OnStart", "LinkTimeout==" + Setting.LinkTimeout);

            Setting.HandShakeTimeout = inihandler.GetIniFileEntryValueInt("HandShakeTimeout");
            if (Setting.HandShakeTimeout == -1)
            {
                Setting.HandShakeTimeout = 10000;
            }
            Logger.Msg("ValnoLio.OnStart", "HandShakeTimeout==" + Setting.HandShakeTimeout);

            Setting.EnableTls = inihandler.GetIniFileEntryValueInt("EnableTls");
            if (Setting.EnableTls == -1)
            {
                Setting.EnableTls = 0;
            }
            Logger.Msg("ValnoLio.OnStart", "EnableTls==" + Setting.EnableTls);


            // Only the value 1 (bypass) creates bcw; any other value leaves it null. OnStop tests the same
            // condition before calling bcw.StopListening.
            if (Setting.DelegateCommunication == (int)DoDelegation.bypass)
            {
                //only in case it is a multi-software installation, we should allow communication with baxiCore because it is the "middle-man"
                bcw = new BaxiCoreWorker();
                // These callbacks may fire before baw has a Core. Both wait for it.
                bcw.Run(HandleAutoConnectedTerminal, HandleTerminalIdReceived);
            }
            Logger.Msg("ValnoLio.OnStart", "DelegateCommunication==" + Setting.DelegateCommunication);


            if (Environment.UserInteractive)
            {
                // In interactive mode this runs the tray message loop and blocks. The Running
                // status below and the caller's Console.ReadLine are reached only after the loop
                // ends.
                Application.Run();
            }

            //in case it is not linux, the windows service need to set a state
            if (!Misc.IsRunningLinux())
            {
                // Update the service state to Running.
                ServiceStatus serviceStatus = new ServiceStatus();
                serviceStatus.dwCurrentState = ServiceState.SERVICE_RUNNING;
                SetServiceStatus(base.ServiceHandle, ref serviceStatus);
            }
        }

        private void HandleAutoConnectedTerminal(object term, bool toAdd)
        {
            // Polls every 100 ms with no upper bound, blocking the calling thread until baw.Core
            // is set.
            while (baw.Core == null)
            {
                Thread.Sleep(100);
                Console.WriteLine("baw.Core == null");
            }

            if (baw.Core != null)
            {
                baw.Core.HandleAutoConnectedTerminal(term, toAdd);
            }
        }

        private void HandleTerminalIdReceived(object term)
        {
            while (baw.Core == null)
            {
                Thread.Sleep(100);
            }
            baw.Core.SetTerminalId(term);
        }

        private void CreateBaxiIniFilesFolder()
        {
            String toDirectoryPath = "C:\\baxi\\BaxiIniFiles";
            DirectoryInfo toDirectoryInfo = new DirectoryInfo(toDirectoryPath);
            try
            {

                if (!toDirectoryInfo.Exists)
                {
                    toDirectoryInfo.Create();
                }

                // Stripping "\bin\Debug" lets a run from the debug output folder find the
                // BaxiIniFiles folder beside the project.
                String fromDirectoryPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location).Replace("\\bin\\Debug", "") + "\\BaxiIniFiles";
                DirectoryInfo fromDirectoryInfo = new DirectoryInfo(fromDirectoryPath);
                foreach (FileInfo file in fromDirectoryInfo.GetFiles("*.ini"))
                {
                    // Overwrite is true, so existing ini files with the same name in the target
                    // folder are replaced.
                    file.CopyTo(toDirectoryPath + "\\" + file.Name, true);
                }
            }
            catch (Exception e)
            {
                // Failures are written only to the console, not to Logger.
                Console.Write("CreateLogDir failed:" + e.ToString());
            }
        }

        /// <summary>
        /// When the service is stopped
        /// </summary>
        protected override void OnStop()
        {
            if (!Misc.IsRunningLinux())
            {
                if (WindowsEventLoggingEnabled)
                {
                    eventLog1.WriteEntry("BaxiAgent Stopping");
                }
            }

            Logger.Msg("ValnoLio.OnStop", "OnStop");
            // baw is always created in OnStart, so OnStop expects OnStart to have run first.
            baw.StopListening();
            if (Setting.DelegateCommunication == (int)DoDelegation.bypass)
            {
                bcw.StopListening();
            }

            if (!Misc.IsRunningLinux())
            {
                if (WindowsEventLoggingEnabled)
                {
                    eventLog1.WriteEntry("BaxiAgent Stopped");
                }
            }

            Logger.Msg("ValnoLio.OnStop", "BaxiAgent Stopped");
        }

        /// <summary>
        /// When the console is given, it will enter commandline mode
        /// </summary>
        /// <param name="args">The arguments</param>
        internal void TestStartupAndStop(string[] args)
        {
            // OnStart blocks inside Application.Run in interactive mode. ReadLine and OnStop
            // therefore wait until the tray message loop has ended.
            this.OnStart(args);
            Console.ReadLine();
            this.OnStop();
        }

        /// <summary>
        /// Cleans the exit, used by the tray icon context menu
        /// Cleans the exit creates a less messy way of porperly closing BaxiAgent, a "shutdown" would cause the tray icon to stay behind
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="EventArgs"/> instance containing the event data.</param>
        private static void CleanExit(object sender, EventArgs e)
        {
            // The icon is hidden first so it is not left in the tray after the process ends.
            notifyIcon.Visible = false;
            Logger.Msg("ValnoLio.CleanExit", "BaxiAgent CleanExit");
            Application.Exit();
            // Ends the process at once with exit code 1. OnStop does not run, so neither worker
            // gets StopListening.
            Environment.Exit(1);
        }

        /// <summary>
        /// Minimize the BaxiAgent Window, used by the tray icon
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="EventArgs"/> instance containing the event data.</param>
        private static void Minimize_Click(object sender, EventArgs e)
        {
            ResizeWindow(false);
        }

        /// <summary>
        /// Restore the BaxiAgent Window, used by the tray icon
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="EventArgs"/> instance containing the event data.</param>
        private static void Maximize_Click(object sender, EventArgs e)
        {
            ResizeWindow(true);
        }

        /// <summary>
        /// Opens the Multiterminal config
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="EventArgs"/> instance containing the event data.</param>
        private void Open_Multiterminal_Config(object sender, EventArgs e)
        {
            // Runs the form on its own STA thread with its own message loop, so the tray menu
            // stays responsive. As a background thread it does not keep the process alive.
            var thread = new Thread(() =>
            {
                StartMultiterminalConfigWindow();
            });

            thread.IsBackground = true;
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
        }

        /// <summary>
        /// Opens the OnePay at table config
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="EventArgs"/> instance containing the event data.</param>
        private void Open_OnePayAtTable_Config(object sender, EventArgs e)
        {
            // Same threading as the Multiterminal window: a separate STA background thread. Each
            // click opens a new window.
            var thread = new Thread(() =>
            {
                StartOnePayAtTableWindow();
            });

            thread.IsBackground = true;
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
        }

        /// <summary>
        /// Starts the one pay at table window.
        /// </summary>
        [STAThread]
        static void StartOnePayAtTableWindow()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            _onePayTableWindow = new RenbeDor.Ui.Main();
            _onePayTableWindow.BringToFront();

            // Blocks this thread until the window is closed.
            Application.Run(_onePayTableWindow);
        }

        /// <summary>
        /// Start Multiterminal Config window
        /// </summary>
        [STAThread]
        static void StartMultiterminalConfigWindow()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            _multiterminal = new Multiterminal();
            _multiterminal.BringToFront();

            Application.Run(_multiterminal);
        }

        /// <summary>
        /// Resize the window to let it be shown or hidden
        /// Used by the tray icon
        /// </summary>
        /// <param name="Restore">if set to <c>true</c> [restore].</param>
        private static void ResizeWindow(bool Restore = true)
        {
            // The menu items are toggled so only the opposite action is offered. Reparenting to
            // the desktop shows the window, and reparenting to the shell window hides it.
            if (Restore)
            {
                RestoreMenu.Enabled = false;
                HideMenu.Enabled = true;
                SetParent(processHandle, WinDesktop);
            }
            else
            {
                RestoreMenu.Enabled = true;
                HideMenu.Enabled = false;
                SetParent(processHandle, WinShell);
            }
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose (bool disposing)
        {
            if (disposing && (components != null)) {
                components.Dispose ();
            }
            base.Dispose (disposing);
        }

        #region Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.eventLog1 = new System.Diagnostics.EventLog();
            ((System.ComponentModel.ISupportInitialize)(this.eventLog1)).BeginInit();
            // 
            // ValnoLio
            // 
            this.ServiceName = "ValnoLio";
            ((System.ComponentModel.ISupportInitialize)(this.eventLog1)).EndInit();

        }
        #endregion

        #region Methods

        /// <summary>
        /// Imports a function to move the window to a parent
        /// </summary>
        /// <param name="hWndChild">Handle to the child window</param>
        /// <param name="hWndNewParent">Handle to the parent window</param>
        /// <returns>A handle to the previous created parent window, zero if it fails</returns>
        [DllImport("user32.dll", SetLastError = true)]
        static extern IntPtr SetParent(IntPtr hWndChild, IntPtr hWndNewParent);

        /// <summary>
        /// Imports a function to get the handle for the window shell
        /// </summary>
        /// <returns>A handle to the window shell</returns>
        [DllImport("user32.dll")]
        static extern IntPtr GetShellWindow();

        /// <summary>
        /// Imports a function to get the handle for the desktop
        /// </summary>
        /// <returns>A handle to the desktop</returns>
        [DllImport("user32.dll")]
        static extern IntPtr GetDesktopWindow();

        /// <summary>
        /// Sets the current status of the service
        /// </summary>
        /// <param name="handle">The handle to assign</param>
        /// <param name="serviceStatus">The current status of the service</param>
        /// <returns>A bool indicating success or failure</returns>
        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool SetServiceStatus(IntPtr handle, ref ServiceStatus serviceStatus);

        #endregion Methods
    }
}
