namespace ValnoLio {
    using System;
    using System.ServiceProcess;

    /// <summary>
    /// Main class
    /// </summary>
    static class Program {
        /// <summary>
        /// Command line and windows service entry point
        /// </summary>
        /// <param name="args">The arguments</param>
        static void Main(string[] args) {
            //Check if Environment.UserInteractive is true, this determines whether the application is running as a service
            

            if (Environment.UserInteractive) {
                //  Run in "command line mode"

                ValnoLio service = new ValnoLio(args);
                // Interactive runs bypass the service controller and drive OnStart and OnStop
                // directly.
                service.TestStartupAndStop(args);
            }
            else {
                //  Run as windows service
                ServiceBase[] ServicesToRun;
                ServicesToRun = new ServiceBase[]
                {
                    new ValnoLio(args)
                };
                // Blocks until the service controller stops the service.
                ServiceBase.Run(ServicesToRun);
            }
        }
    }
}
