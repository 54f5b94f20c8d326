// Stand-in for Google's push servers, for running the library on this machine. Usage:
//   StandIn.exe HTTP_PORT MCS_PORT [HEARTBEAT_INTERVAL_MS]
// It prints the settings that point the library at it, then one line for each thing it does.
using System;
using System.Collections.Generic;
using System.Threading;

namespace Firebase.Cloud.Messaging.Stubs
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("Usage: StandIn.exe HTTP_PORT MCS_PORT [HEARTBEAT_INTERVAL_MS]");
                Environment.Exit(2);
            }

            int heartbeatIntervalMs = args.Length > 2 ? int.Parse(args[2]) : 10000;
            var server = new StandInServer(int.Parse(args[0]), int.Parse(args[1]), heartbeatIntervalMs, StandInServer.LoadCertificate());
            server.Start();
            foreach (KeyValuePair<string, string> setting in server.Settings)
            {
                Console.WriteLine($"export {setting.Key}={setting.Value}");
            }

            Thread.Sleep(Timeout.Infinite);
        }
    }
}
