// Registers with FcmRegister, then receives pushes with MCSClient and prints each one.
// Usage: Example.exe API_KEY APP_ID PROJECT_ID
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Firebase.Cloud.Messaging;
using Firebase.Cloud.Messaging.Base;
using Firebase.Cloud.Messaging.Components.GcmDriver;
using Firebase.Cloud.Messaging.Engine;
using Firebase.Cloud.Messaging.Monitoring;
using Firebase.Cloud.Messaging.Network;
using Firebase.Cloud.Messaging.Register;
using McsProto;

namespace Example
{
    public static class Program
    {
        public static async Task Main(string[] args)
        {
            // Exactly three arguments are required, in the order API key, app id, project id. Any
            // other count prints the usage line and ends the process with exit code 2 before any
            // network call.
            if (args.Length != 3)
            {
                Console.Error.WriteLine("Usage: Example.exe API_KEY APP_ID PROJECT_ID");
                Environment.Exit(2);
            }

            var log = new DebugLogger();
            // The arguments reach RegisterToFcmConfig in the same order. The cast throws
            // InvalidCastException if RegisterAndSend yields some other kind of Registration.
            var registration = (FirebaseRegistration)await new FcmRegister(new RegisterToFcmConfig(args[0], args[1], args[2]), new TokenPrinter())
                .RegisterAndSend(CancellationToken.None);

            // The client, every connection and its network tracker all share this one runner.
            var runner = new SequencedTaskRunner();
            // MCSClient gets a factory instead of a connection. The client supplies the
            // login-request builder and the sent callback, and each call builds a new
            // GcmConnection to the MCS main endpoint.
            var client = new MCSClient(runner, new GCMStatsRecorder(), new MemoryStore(), (buildLoginRequest, protoSent) =>
                new GcmConnection(new GServicesSettings().GetMCSMainEndpoint(), runner, new NetworkConnectionTracker(runner),
                                  new BackoffPolicy(), buildLoginRequest, protoSent, log), log);
            client.Initialize(
                () => log.Error("MCS error."),
                message =>
                {
                    // Only data message stanzas are printed, with the payload decoded as UTF-8;
                    // any other protobuf is ignored here.
                    if (message.Protobuf is DataMessageStanza data)
                    {
                        Console.WriteLine($"Message {data.PersistentId}: {data.RawData.ToStringUtf8()}");
                    }
                },
                (deviceUserId, appId, messageId, status) => log.Info($"Message {messageId}: {status}"),
                new LoadResult());
            client.Login(registration.AndroidId, registration.SecurityToken);
            // Waits forever so the process stays alive while pushes arrive through the callbacks.
            await Task.Delay(Timeout.Infinite);
        }

        private class TokenPrinter : IGCMTokenSender
        {
            /// <summary>
            /// Only prints the token; nothing is sent and the cancellation token is ignored.
            /// </summary>
            public Task Send(string token, CancellationToken cancellationToken)
            {
                Console.WriteLine("Token: " + token);
                return Task.CompletedTask;
            }
        }

        /// <summary>
        /// Keeps the store's state in memory only.
        /// </summary>
        private class MemoryStore : IGCMStore
        {
            private readonly HashSet<string> incoming = new HashSet<string>();
            private readonly Dictionary<string, MCSMessage> outgoing = new Dictionary<string, MCSMessage>();

            public void AddIncomingMessage(string persistentId, Action<bool> callback)
            {
                // HashSet.Add returns false for an id already present, so the callback gets false
                // when an id repeats.
                callback(this.incoming.Add(persistentId));
            }

            public void RemoveIncomingMessages(List<string> persistentIds, Action<bool> callback)
            {
                // Ids that are not present are skipped, and the callback always receives true.
                this.incoming.ExceptWith(persistentIds);
                callback(true);
            }

            public bool AddOutgoingMessage(string persistentId, MCSMessage message, Action<bool> callback)
            {
                // The indexer replaces an existing entry, so adding an id twice keeps the later
                // message; this is why OverwriteOutgoingMessage can reuse this method.
                this.outgoing[persistentId] = message;
                callback(true);
                return true;
            }

            public void OverwriteOutgoingMessage(string persistentId, MCSMessage message, Action<bool> callback)
            {
                this.AddOutgoingMessage(persistentId, message, callback);
            }

            public void RemoveOutgoingMessage(string persistentId, Action<bool> callback)
            {
                // Reports false when the id was not stored.
                callback(this.outgoing.Remove(persistentId));
            }

            public void RemoveOutgoingMessages(List<string> persistentIds, Action<bool> callback)
            {
                persistentIds.ForEach(id => this.outgoing.Remove(id));
                callback(true);
            }
        }
    }
}
