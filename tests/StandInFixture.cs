using System;
using System.Net;
using System.Net.Sockets;
using Firebase.Cloud.Messaging.Stubs;
using Xunit;

namespace Firebase.Cloud.Messaging.Tests
{
    /// <summary>
    /// Starts the stand-in in-process on free ports, with a heartbeat interval of one second, and
    /// points the library at it.
    /// </summary>
    public sealed class StandInFixture : IDisposable
    {
        public StandInFixture()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int httpPort = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            this.Server = new StandInServer(httpPort, 0, 1000, StandInServer.LoadCertificate());
            this.Server.Start();
            foreach (var setting in this.Server.Settings)
            {
                Environment.SetEnvironmentVariable(setting.Key, setting.Value);
            }
        }

        public StandInServer Server { get; }

        public void Dispose()
        {
            this.Server.Dispose();
        }
    }

    [CollectionDefinition("StandIn")]
    public class StandInCollection : ICollectionFixture<StandInFixture>
    {
    }
}
