/*
 * Drives MCSClient directly through a fake IConnection that records every message the client sends
 * and every reset it signals. The factory passed to MCSClient hands back that fake. Receive feeds
 * protobufs in through MessageReceived on the same SequencedTaskRunner the client uses. LogIn
 * builds, initializes and logs in the client with a given stored state and ends with a
 * LoginResponse. Each test then delivers server stanzas and inspects what the client sent back.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading.Tasks;
using Firebase.Cloud.Messaging.Base;
using Firebase.Cloud.Messaging.Engine;
using Firebase.Cloud.Messaging.EventArguments;
using Firebase.Cloud.Messaging.Monitoring;
using Google.Protobuf;
using McsProto;
using Xunit;

namespace Firebase.Cloud.Messaging.Tests
{
    /// <summary>
    /// MCSClient's branches that the stand-in doesn't drive, through a connection of the test's own.
    /// </summary>
    public class McsClientBranchTests
    {
        /// <summary>
        /// One runner is shared by the client and Receive, so delivered messages and the client's
        /// follow-up work run in the order posted.
        /// </summary>
        readonly SequencedTaskRunner runner = new SequencedTaskRunner();
        readonly Recorder recorder = new Recorder();
        readonly Connection connection = new Connection();
        MCSClient client;

        [Fact]
        public async Task AnswersServerCommands()
        {
            await this.LogIn(new LoadResult());

            // This server command asks about idleness, and the client answers in a
            // DataMessageStanza whose IdleNotification value is "false".
            var idle = new DataMessageStanza { From = "server", Category = "com.google.android.gsf.gtalkservice" };
            idle.AppData.Add(new AppData { Key = "IdleNotification", Value = "true" });
            await this.Receive(idle);
            var reply = (DataMessageStanza)this.connection.Sent.Single();
            Assert.Equal("IdleNotification", reply.AppData.Single().Key);
            Assert.Equal("false", reply.AppData.Single().Value);

            // The check at the top of each pass shows that the first nine messages make the client
            // send nothing. Only after the tenth does it send an IqStanza, identified by its
            // extension id.
            for (int i = 1; i <= 10; i++)
            {
                Assert.Single(this.connection.Sent);
                await this.Receive(new DataMessageStanza { From = "sender", Category = "app", PersistentId = "p" + i });
            }

            Assert.Equal(13, ((IqStanza)this.connection.Sent.Last()).Extension.Id);
            Assert.Equal(10, this.recorder.Messages.Count);

            // A Close stanza makes the client signal a reset with CLOSE_COMMAND through the
            // connection.
            await this.Receive(new Close());
            Assert.Equal(ConnectionResetReason.CLOSE_COMMAND, this.connection.Resets.Single());
        }

        [Fact]
        public async Task ResendsRestoredMessagesUntilSelectivelyAcked()
        {
            var load = new LoadResult { AndroidId = 1, SecurityToken = 2 };
            // A 60 s TTL and an age of zero keep the restored message live, so the client resends
            // it instead of dropping it.
            DataMessageStanza stored = Recorder.DataMessage("restored", 60, TimeSpan.Zero);
            stored.PersistentId = "5";
            load.OutgoingMessages["5"] = stored;
            await this.LogIn(load);

            // Right after login the restored message is the only thing sent, and it carries the
            // persistent id it was stored under.
            var resent = (DataMessageStanza)this.connection.Sent.Single();
            Assert.Equal("5", resent.PersistentId);

            var ack = new SelectiveAck();
            ack.Id.Add("5");
            // A selective ack listing "5" reports the message as SENT under its id "restored" and
            // removes the stored copy keyed "5".
            await this.Receive(new IqStanza
            {
                Type = IqStanza.Types.IqType.Set,
                Id = string.Empty,
                Extension = new McsProto.Extension { Id = (int)ServerExtensionTags.SELECTIVE_ACK, Data = ack.ToByteString() },
            });
            Assert.Equal(Tuple.Create("restored", MessageSendStatus.SENT), this.recorder.SendStatuses.Single());
            Assert.Equal("5", this.recorder.RemovedOutgoing.Single());
        }

        async Task LogIn(LoadResult load)
        {
            // The factory keeps the login builder the client passes in, so that Connect on the
            // fake can run it.
            this.client = new MCSClient(this.runner, new GCMStatsRecorder(), this.recorder, (build, sent) =>
            {
                this.connection.BuildLoginRequest = build;
                return this.connection;
            }, this.recorder);
            this.client.Initialize(this.recorder.OnError, this.recorder.OnMessage, this.recorder.OnSent, load);
            // The fake connection never checks these credentials.
            this.client.Login(1, 2);
            await this.Receive(new LoginResponse { Id = "login" });
        }

        /// <summary>
        /// Hands a message to the client on the runner, as GcmConnection does, then waits for what
        /// the client posted in turn.
        /// </summary>
        async Task Receive(IMessage message)
        {
            // The first empty item is queued before the delivery runs, so awaiting it covers only
            // the delivery. The second is queued after that, behind anything the client posted
            // while handling the message.
            this.runner.Post(() => this.connection.Receive(message));
            await this.runner.Post(() => Task.CompletedTask);
            await this.runner.Post(() => Task.CompletedTask);
        }

        class Connection : IConnection
        {
            public readonly ConcurrentQueue<IMessage> Sent = new ConcurrentQueue<IMessage>();
            public readonly ConcurrentQueue<ConnectionResetReason> Resets = new ConcurrentQueue<ConnectionResetReason>();
            public LoginRequestBuilder BuildLoginRequest;

            public event EventHandler<ProtoMessageEventArgs> MessageReceived;

            /// <summary>
            /// Connect only runs the builder that the client handed to the factory.
            /// </summary>
            public void Connect() => this.BuildLoginRequest();

            public void SendMessage(IMessage message) => this.Sent.Enqueue(message);

            public void SignalConnectionReset(ConnectionResetReason reason) => this.Resets.Enqueue(reason);

            public bool IsEndpointReachable() => true;

            public void Receive(IMessage message) => this.MessageReceived?.Invoke(this, new ProtoMessageEventArgs(message));
        }
    }
}
