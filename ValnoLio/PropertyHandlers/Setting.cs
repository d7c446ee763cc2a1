/*
 * Holds the agent's settings in public mutable static fields without any locking; before anything
 * assigns them, each int reads 0 and BaxiAgentLogPath reads null, and Logger uses LogDir, not this
 * path.
 */
namespace ValnoLio.PropertyHandlers
{
    /// <summary>
    /// The agent's settings, read from ValnoLio.ini when the service starts.
    /// </summary>
    public static class Setting
    {
        public static string BaxiAgentLogPath;
        public static int BaxiAgentPort;
        public static int DelegateCommunication;
        public static int BaxiCorePort;
        public static int LinkSendMessageDelay;
        public static int LinkMaxConnections;
        public static int LinkTimeoutPolling;
        public static int LinkTimeout;
        public static int HandShakeTimeout;
        public static int EnableTls;
        public static int watchProgramFlow;
        public static int OPIInterface;
    }
}
