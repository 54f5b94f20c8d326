/*
 * Runs MCSClient end to end against StandInServer. FcmRegister supplies real credentials, Start
 * joins the client to a GcmConnection created in the client's factory, and Send posts pushes to
 * the server over HTTP. Delivery, acks and reconnects happen on the runner and the network, not on
 * the test's thread. Tests therefore poll the Recorder and the server's device records through
 * Recorder.Until. Stop disposes the connection and the client on the runner. The tests cover
 * receiving and confirming pushes, reconnecting after a drop or a network change, refused
 * credentials, and restored state.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Firebase.Cloud.Messaging.Base;
using Firebase.Cloud.Messaging.Components.GcmDriver;
using Firebase.Cloud.Messaging.Engine;
using Firebase.Cloud.Messaging.EventArguments;
using Firebase.Cloud.Messaging.Monitoring;
using Firebase.Cloud.Messaging.Network;
using Firebase.Cloud.Messaging.Register;
using Firebase.Cloud.Messaging.Stubs;
using Xunit;

namespace Firebase.Cloud.Messaging.Tests
{
    /// <summary>
    /// MCSClient over GcmConnection, ConnectionHandler and SslConnection, joined as a caller joins
    /// them, against the stand-in.
    /// </summary>
    [Collection("StandIn")]
    public class McsReceiveTests
    {
        readonly StandInServer server;
        readonly SequencedTaskRunner runner = new SequencedTaskRunner();
        readonly Recorder recorder = new Recorder();
        GcmConnection connection;
        MCSClient client;

        public McsReceiveTests(StandInFixture fixture)
        {
            // The server comes from the StandIn collection fixture and is shared, so each test
            // registers a device of its own.
            this.server = fixture.Server;
        }

        [Fact]
        public async Task ReceivesPushesAndConfirmsThem()
        {
            FirebaseRegistration registration = await Register();
            this.Start(new LoadResult(), registration, new NetworkConnectionTracker(this.runner));

            await this.Send(registration.Token, "first");
            await this.Send(registration.Token, "second");

            await Recorder.Until(() => this.recorder.Messages.Count == 2, "two messages");
            Assert.Equal(new[] { "first", "second" }, this.recorder.Messages.Select(m => m.RawData.ToStringUtf8()).ToArray());
            string[] ids = this.recorder.Messages.Select(m => m.PersistentId).ToArray();
            // The store receives each message's persistent id, in the order the messages arrived.
            Assert.Equal(ids, this.recorder.AddedIncoming.ToArray());
            // Confirmation shows up as the ids being removed from the store, after which the
            // server holds nothing queued for the device.
            await Recorder.Until(() => ids.All(this.recorder.RemovedIncoming.Contains), "the confirmation");
            Assert.Empty(this.server.Devices[registration.AndroidId].Queue);
            await this.Stop();
        }

        [Fact]
        public async Task KeepsTheConnection()
        {
            FirebaseRegistration registration = await Register();
            Device device = this.server.Devices[registration.AndroidId];
            var tracker = new Tracker();
            this.Start(new LoadResult(), registration, tracker);

            // A heartbeat ack in the log shows the first connection is up and exchanging
            // heartbeats before it is dropped.
            await Recorder.Until(() => this.recorder.Log.Contains("Received heartbeat ack."), "a heartbeat ack");

            var login = device.LastLogin;
            // The push sent while the connection is down must arrive after the client reconnects
            // on its own. The reconnect is seen as a new LastLogin on the device.
            this.server.DropConnections();
            await this.Send(registration.Token, "meanwhile");
            await Recorder.Until(() => device.LastLogin != login, "a new login");
            await Recorder.Until(() => this.recorder.Messages.Any(m => m.RawData.ToStringUtf8() == "meanwhile"), "the message sent meanwhile");

            await Recorder.Until(() => device.Session != null, "a connection");
            login = device.LastLogin;
            // Network changes are raised on the runner, like the client's other events. Going
            // offline closes the session without a new login, and coming back online logs in
            // again.
            this.runner.Post(() => tracker.Raise(false));
            await Recorder.Until(() => device.Session == null, "a disconnection");
            Assert.Same(login, device.LastLogin);
            this.runner.Post(() => tracker.Raise(true));
            await Recorder.Until(() => device.LastLogin != login && device.Session != null, "a reconnection");
            await this.Stop();
        }

        [Fact]
        public async Task UnknownCredentialsCallTheErrorCallback()
        {
            FirebaseRegistration registration = await Register();
            // A security token one above the issued one is unknown to the server. Login fails, the
            // error callback runs, and no login is stored for the device.
            this.Start(new LoadResult(), registration, new NetworkConnectionTracker(this.runner), registration.SecurityToken + 1);

            await Recorder.Until(() => this.recorder.Errors > 0, "the error callback");
            Assert.Null(this.server.Devices[registration.AndroidId].LastLogin);
            await this.Stop();
        }

        [Fact]
        public async Task RestoresStoredState()
        {
            FirebaseRegistration registration = await Register();
            var load = new LoadResult { AndroidId = registration.AndroidId, SecurityToken = registration.SecurityToken };
            load.IncomingMessages.AddRange(new[] { "in-1", "in-2" });
            // A message sent an hour ago with a 60 s TTL has already expired.
            load.OutgoingMessages["1"] = Recorder.DataMessage("expired", 60, TimeSpan.FromHours(1));
            load.HeartbeatIntervals["app"] = 60000;
            this.Start(load, registration, new NetworkConnectionTracker(this.runner));

            // This is checked without waiting: the expired message is reported as TTL_EXCEEDED and
            // removed from the store while Start runs.
            Assert.Equal(Tuple.Create("expired", MessageSendStatus.TTL_EXCEEDED), Assert.Single(this.recorder.SendStatuses));
            Assert.Equal("1", Assert.Single(this.recorder.RemovedOutgoing));
            Device device = this.server.Devices[registration.AndroidId];
            await Recorder.Until(() => device.LastLogin != null, "the login");
            // The stored incoming ids travel in the login request, and the stored heartbeat
            // interval goes as the "hbping" setting.
            Assert.Equal(new[] { "in-1", "in-2" }, device.LastLogin.ReceivedPersistentId.ToArray());
            Assert.Contains(device.LastLogin.Setting, setting => setting.Name == "hbping" && setting.Value == "60000");
            // Both restored ids are later removed from the store once they are confirmed.
            await Recorder.Until(() => this.recorder.RemovedIncoming.Count == 2, "the confirmation of the restored ids");
            await this.Stop();
        }

        static async Task<FirebaseRegistration> Register()
        {
            return (FirebaseRegistration)await new FcmRegister(new RegisterToFcmConfig("api-key", "app-id", "project"), new NoSender())
                .RegisterAndSend(CancellationToken.None);
        }

        void Start(LoadResult load, FirebaseRegistration registration, INetworkConnectionTracker tracker, ulong? securityToken = null)
        {
            // The factory stores the GcmConnection it creates, so that Stop can dispose it.
            this.client = new MCSClient(this.runner, new GCMStatsRecorder(), this.recorder, (build, sent) => this.connection =
                new GcmConnection(new GServicesSettings().GetMCSMainEndpoint(), this.runner, tracker, new BackoffPolicy(500, 10000), build, sent, this.recorder), this.recorder);
            this.client.Initialize(this.recorder.OnError, this.recorder.OnMessage, this.recorder.OnSent, load);
            // securityToken replaces the registered token when given, letting a test log in with
            // credentials the server never issued.
            this.client.Login(registration.AndroidId, securityToken ?? registration.SecurityToken);
        }

        async Task Send(string token, string body)
        {
            // Posts the body to the server's HTTP push route for the token.
            // EnsureSuccessStatusCode throws if the server refuses it.
            using (var http = new HttpClient())
            {
                (await http.PostAsync($"http://127.0.0.1:{this.server.HttpPort}/fcm/send/{token}", new StringContent(body))).EnsureSuccessStatusCode();
            }
        }

        async Task Stop()
        {
            // Disposal runs as a posted item so it cannot overlap work the runner is doing for the
            // connection or the client. Awaiting it waits until both are disposed.
            await this.runner.Post(() =>
            {
                this.connection.Dispose();
                this.client.Dispose();
                return Task.CompletedTask;
            });
        }

        /// <summary>
        /// Accepts the FCM token and discards it, since these tests only need the registration.
        /// </summary>
        class NoSender : IGCMTokenSender
        {
            public Task Send(string token, CancellationToken cancellationToken) => Task.CompletedTask;
        }

        /// <summary>
        /// Lets a test raise network availability changes on demand.
        /// </summary>
        class Tracker : INetworkConnectionTracker
        {
            public event EventHandler<NetworkChangedEventArgs> NetworkAvailabilityChanged;

            public void Raise(bool isAvailable) => this.NetworkAvailabilityChanged?.Invoke(this, new NetworkChangedEventArgs(isAvailable));
        }
    }
}
