// STAND-IN for the restaurant POS (see CheckStore.cs): both interfaces over one checks file, on
// loopback. As a program:  mono PosStandIn.exe [checks file] [OPI port] [MobileManager port]
// (defaults: checks.xml beside the program, 9101 and 9100, the ports the shipped scripts'
// Driver.Settings name); Ctrl+C stops it. Tests start it in-process with new Pos(...).
using System;
using System.IO;
using System.Threading;

namespace PosStandIn
{
    public class Pos : IDisposable
    {
        private readonly OpiServer _opi;
        private readonly MobileManagerServer _mobileManager;

        public readonly CheckStore Checks;

        public Pos(string checksFile, int opiPort, int mobileManagerPort)
        {
            Checks = new CheckStore(checksFile);
            _opi = new OpiServer(Checks, opiPort);
            _mobileManager = new MobileManagerServer(Checks, mobileManagerPort);
            _opi.Start();
            _mobileManager.Start();
        }

        public void Dispose()
        {
            _opi.Stop();
            _mobileManager.Stop();
        }

        public static void Main(string[] args)
        {
            string checks = args.Length > 0 ? args[0] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "checks.xml");
            int opiPort = args.Length > 1 ? int.Parse(args[1]) : 9101;
            int mobileManagerPort = args.Length > 2 ? int.Parse(args[2]) : 9100;
            new Pos(checks, opiPort, mobileManagerPort);
            Console.WriteLine("POS stand-in: OPI on http://127.0.0.1:" + opiPort + "/, MobileManager on 127.0.0.1:" + mobileManagerPort + ", checks from " + checks);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
