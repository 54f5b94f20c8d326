/*
 * Holds the helpers the MCS tests share. Recorder plays the store, the log and the callbacks a
 * caller gives MCSClient, and keeps everything it receives in thread-safe queues for assertions.
 * Until polls a condition with a time limit. DataMessage builds a stanza whose send time lies a
 * chosen age in the past. For example, an age of one hour sets Sent to 3600 seconds before now,
 * well past a 60-second TTL.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Firebase.Cloud.Messaging.Engine;
using McsProto;
using Xunit;

namespace Firebase.Cloud.Messaging.Tests
{
    /// <summary>
    /// What a caller hands to MCSClient, recording what it gets: the store, the log and the
    /// callbacks.
    /// </summary>
    class Recorder : IGCMStore, IFirebaseLog
    {
        /// <summary>
        /// Concurrent queues are used because the client fills them from the runner or network
        /// threads while the test reads them.
        /// </summary>
        public readonly ConcurrentQueue<string> AddedIncoming = new ConcurrentQueue<string>();
        public readonly ConcurrentQueue<string> RemovedIncoming = new ConcurrentQueue<string>();
        public readonly ConcurrentQueue<string> RemovedOutgoing = new ConcurrentQueue<string>();
        public readonly ConcurrentQueue<DataMessageStanza> Messages = new ConcurrentQueue<DataMessageStanza>();
        public readonly ConcurrentQueue<Tuple<string, MessageSendStatus>> SendStatuses = new ConcurrentQueue<Tuple<string, MessageSendStatus>>();
        public readonly ConcurrentQueue<string> Log = new ConcurrentQueue<string>();
        /// <summary>
        /// Changed only through Interlocked.Increment in OnError, and read by polling.
        /// </summary>
        public int Errors;

        public void OnError() => Interlocked.Increment(ref this.Errors);

        public void OnMessage(MCSMessage message)
        {
            // Only data message stanzas are kept; other message types reaching the callback are
            // ignored.
            if (message.Protobuf is DataMessageStanza data)
            {
                this.Messages.Enqueue(data);
            }
        }

        public void OnSent(long deviceUserId, string appId, string messageId, MessageSendStatus status) => this.SendStatuses.Enqueue(Tuple.Create(messageId, status));

        public void AddIncomingMessage(string persistentId, Action<bool> callback)
        {
            this.AddedIncoming.Enqueue(persistentId);
            // Every store operation calls back with true immediately, so the client always sees
            // its writes succeed.
            callback(true);
        }

        public void RemoveIncomingMessages(List<string> persistentIds, Action<bool> callback)
        {
            persistentIds.ForEach(this.RemovedIncoming.Enqueue);
            callback(true);
        }

        /// <summary>
        /// Added outgoing messages are not recorded; only their removal is tracked.
        /// </summary>
        public bool AddOutgoingMessage(string persistentId, MCSMessage message, Action<bool> callback)
        {
            callback(true);
            return true;
        }

        public void OverwriteOutgoingMessage(string persistentId, MCSMessage message, Action<bool> callback) => callback(true);

        public void RemoveOutgoingMessage(string persistentId, Action<bool> callback) => this.RemoveOutgoingMessages(new List<string> { persistentId }, callback);

        public void RemoveOutgoingMessages(List<string> persistentIds, Action<bool> callback)
        {
            persistentIds.ForEach(this.RemovedOutgoing.Enqueue);
            callback(true);
        }

        public void Error(string logText) => this.Log.Enqueue(logText);

        public void Info(string logText) => this.Log.Enqueue(logText);

        public void Warn(string logText) => this.Log.Enqueue(logText);

        /// <summary>
        /// Waits until the condition holds, failing after 20 seconds.
        /// </summary>
        public static async Task Until(Func<bool> condition, string what)
        {
            // 400 tries 50 ms apart give the 20 seconds. The condition is checked once more after
            // the loop, so a success on the last wait still passes.
            for (int i = 0; i < 400 && !condition(); i++)
            {
                await Task.Delay(50);
            }

            Assert.True(condition(), "Timed out waiting for " + what);
        }

        /// <summary>
        /// A data message stanza sent at the given time, in seconds since the Unix epoch.
        /// </summary>
        public static DataMessageStanza DataMessage(string id, int ttl, TimeSpan age) => new DataMessageStanza
        {
            Id = id,
            From = "sender",
            Category = "app",
            Ttl = ttl,
            Sent = (DateTimeOffset.UtcNow - age).ToUnixTimeSeconds(),
        };
    }
}
