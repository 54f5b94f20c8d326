using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Firebase.Cloud.Messaging.Base;
using Firebase.Cloud.Messaging.EventArguments;
using Firebase.Cloud.Messaging.Utils;
using Google.Protobuf;
using Timer = System.Timers.Timer;

namespace Firebase.Cloud.Messaging.Engine
{
    using McsProto;

    /// <summary>
    /// Manages data on an SSL connection.
    /// </summary>
    public class ConnectionHandler : IDisposable
    {
        /// <summary>
        /// The minimum size of a protocol buffer pack.
        /// </summary>
        const int SizePacketLenMin = 1;

        /// <summary>
        /// The max size of a protocol buffer pack.
        /// </summary>
        const int SizePacketLenMax = 5;

        /// <summary>
        /// The length of a packet version.
        /// </summary>
        const int VersionPacketLen = 1;

        /// <summary>
        /// The length of a packet tag.
        /// </summary>
        const int TagPacketLen = 1;

        /// <summary>
        /// MCS protocol version.
        /// </summary>
        const byte MCSVersion = 41;

        /// <summary>
        /// We wait maximum 30 seconds for a packet.
        /// </summary>
        const int ReadTimeoutMs = 30000;

        /// <summary>
        /// Number of ms to wait when writing.
        /// </summary>
        const int WriteTimeoutMs = 30000;

        /// <summary>
        /// The log for the connection handler.
        /// </summary>
        readonly IFirebaseLog log;

        /// <summary>
        /// Timer that fires if we read with no results after a certain amount of time.
        /// </summary>
        readonly Timer readTimeoutTimer;

        /// <summary>
        /// The buffer to read data into.
        /// </summary>
        readonly byte[] buffer;

        /// <summary>
        /// <see cref="SequencedTaskRunner"/> to post messages from message pump to data message manager.
        /// </summary>
        readonly SequencedTaskRunner taskRunner;

        /// <summary>
        /// A callback to signal for reconnect if needed.
        /// </summary>
        readonly ReconnectCallback reconnectCallback;

        /// <summary>
        /// Current processing state.
        /// </summary>
        ProcessingState state;

        /// <summary>
        /// Tag of protobuf that we're currently trying to build.
        /// </summary>
        MCSProtoTag messageTag;

        /// <summary>
        /// The size of the protocol buffer we're trying to build.
        /// </summary>
        int messageSize;

        /// <summary>
        /// How many bytes of the MCS_SIZE packet we've processed so far.
        /// </summary>
        long sizePacketSoFar;

        /// <summary>
        /// A collection containing data for the current message.
        /// </summary>
        List<byte> data;

        /// <summary>
        /// Whether we are waiting for more data on the socket.
        /// </summary>
        bool isWaitingForData;

        /// <summary>
        /// Specifies whether the handshake has completed.
        /// </summary>
        bool handshakeComplete;

        /// <summary>
        /// The connection to read and write data from and to.
        /// </summary>
        SslConnection connection;

        /// <summary>
        /// Specifies whether this instance has been disposed.
        /// </summary>
        bool disposed;

        /// <summary>
        /// Initializes a new instance of the <see cref="ConnectionHandler"/> class.
        /// </summary>
        /// <param name="connection">The connection.</param>
        /// <param name="taskRunner">The task runner.</param>
        /// <param name="reconnectCallback">The reconnect callback.</param>
        /// <param name="log">The log.</param>
        public ConnectionHandler(SslConnection connection, SequencedTaskRunner taskRunner, ReconnectCallback reconnectCallback, IFirebaseLog log)
        {
            this.connection = connection;
            this.taskRunner = taskRunner;
            this.reconnectCallback = reconnectCallback;
            this.log = log;

            // Reads land in this 2048-byte buffer and are appended to data. Messages larger than
            // the buffer are therefore assembled across several reads.
            this.buffer = new byte[2048];
            this.readTimeoutTimer = new Timer();
            // The timer fires once per Start. Each wait for message bytes rearms it by hand.
            this.readTimeoutTimer.AutoReset = false;
            this.readTimeoutTimer.Interval = ReadTimeoutMs;
            this.readTimeoutTimer.Elapsed += this.OnTimeout;
            this.data = new List<byte>();
            this.isWaitingForData = true;
            // Only the first message on a connection is preceded by the version byte. After that,
            // the state machine loops in MCS_TAG_AND_SIZE.
            this.state = ProcessingState.MCS_VERSION_TAG_AND_SIZE;
            this.sizePacketSoFar = 0;
            this.messageTag = MCSProtoTag.HeartbeatPingTag;
            this.messageSize = 0;
            this.handshakeComplete = false;
        }

        /// <summary>
        /// Occurs when a message has been built from the connection data.
        /// </summary>
        public event EventHandler<ProtoMessageEventArgs> MessageBuilded;

        /// <summary>
        /// Occurs when the handshake request has completed.
        /// </summary>
        public event EventHandler HandshakeCompleted;

        /// <summary>
        /// Begin the login process with the provided login request.
        /// </summary>
        /// <param name="loginRequest">The login request to process.</param>
        /// <param name="token">The cancellation token.</param>
        /// <returns>The task that represents processing the login request.</returns>
        public async Task Login(LoginRequest loginRequest, CancellationToken token)
        {
            this.ThrowIfDisposed();

            this.log.Info("MCS login initiated.");

            using (var stream = new MemoryStream())
            {
                // The version byte precedes only the login request. SendMessage writes tag and
                // length with no version.
                stream.WriteByte(MCSVersion);

                var buffer = this.CreateBufferForSend(stream, MCSProtoTag.LoginRequestTag, loginRequest);

                // The write is bounded by a 30 s timeout, so a stalled socket cannot block login
                // indefinitely.
                await connection.WriteAsync(buffer, 0, buffer.Length, token)
                    .TimeoutAfter(WriteTimeoutMs, token);
            }
        }

        /// <summary>
        /// Read from the connection.
        /// </summary>
        /// <param name="token">A cancellation token for this async call.</param>
        /// <returns>The task.</returns>
        public async Task ReceiveAsync(CancellationToken token)
        {
            this.ThrowIfDisposed();
            // The timer is started before the first read. If no complete message arrives within 30
            // s, a reconnect with SOCKET_FAILURE is posted.
            this.readTimeoutTimer.Start();

            while (!token.IsCancellationRequested)
            {
                int bytesRead = await this.connection.ReadAsync(this.buffer, 0, this.buffer.Length, token)
                    .WithCancellation(token);

                // A read of 0 bytes means the peer closed the stream. The loop ends without
                // raising an error.
                if (bytesRead == 0)
                {
                    break;
                }

                log.Info($"Got data: {bytesRead}");
                var chunk = this.buffer.Take(bytesRead);

                data.AddRange(chunk);
                // Parsing is triggered only when the state machine last stopped for lack of bytes.
                // While it is parsing, new data is just buffered.
                if (isWaitingForData)
                {
                    isWaitingForData = false;
                    WaitForData();
                }                
            }
        }

        /// <summary>
        /// Sends a message to the server.
        /// </summary>
        /// <param name="message">The message to send.</param>
        public void SendMessage(IMessage message)
        {
            this.ThrowIfDisposed();
            // Messages other than the login request may only be sent after a LoginResponse has
            // been received.
            Check.IsTrue(this.handshakeComplete);

            log.Info($"Writing proto of size {message.CalculateSize()}");

            var mcsTag = message.GetMCSProtoTag();
            // This throws for a message type that has no MCS tag.
            var buffer = CreateBufferForSend(mcsTag.Value, message);

            connection.Write(buffer, 0, buffer.Length);
        }

        /// <summary>
        /// Check whether an message can be sent to the server.
        /// </summary>
        /// <returns><c>true</c> if a message that reached the server, otherwise <c>false</c>.</returns>
        public bool IsEndpointReachable()
        {
            this.ThrowIfDisposed();

            if (this.connection.IsEndpointReachable() && this.handshakeComplete)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Disposes resources used by this instance.
        /// </summary>
        public void Dispose()
        {
            this.Dispose(true);
        }

        /// <summary>
        /// Disposes resources used by this instance.
        /// </summary>
        /// <param name="disposing">
        /// <c>true</c> if called from <see cref="Dispose()"/>; otherwise, <c>false</c>.
        /// </param>
        protected virtual void Dispose(bool disposing)
        {
            if (!this.disposed)
            {
                if (disposing)
                {
                    this.readTimeoutTimer.Dispose();
                }

                this.disposed = true;
            }
        }

        /// <summary>
        /// Handles the event.
        /// </summary>
        protected virtual void OnHandshakeCompleted()
        {
            this.HandshakeCompleted?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Handles the event.
        /// </summary>
        /// <param name="e">The event data.</param>
        protected virtual void OnMessageBuilded(ProtoMessageEventArgs e)
        {
            this.MessageBuilded?.Invoke(this, e);
        }

        /// <summary>
        /// Got MCS Version.
        /// </summary>
        private void OnGotVersion()
        {
            byte version = this.data[0];
            this.data = this.data.Slice(VersionPacketLen);

            // Any version at or above 41 is accepted, and 38 is accepted as an older exception.
            // Other versions abort parsing.
            if (version < MCSVersion && version != 38)
            {
                throw new InvalidOperationException($"Invalid GCM version response: {version}");
            }

            this.OnGotMessageTag();
        }

        /// <summary>
        /// Got packet type.
        /// </summary>
        private void OnGotMessageTag()
        {
            // The tag is one raw byte cast to the enum, so unknown values pass here and fail later
            // in OnGotMessageBytes.
            this.messageTag = (MCSProtoTag)this.data[0];
            this.data = this.data.Slice(TagPacketLen);
            log.Info($"Received proto of type  {this.messageTag}");
            if (!this.readTimeoutTimer.Enabled)
            {
                this.readTimeoutTimer.Start();
            }

            this.OnGotMessageSize();
        }

        /// <summary>
        /// Get Size of the protobuffer to follow. This is in a varint format.
        /// This will consume from 1 to 5 bytes of the stream, depending on the size of the
        /// protobuf to come. Each byte has 7 bits payload and 1 continuation bit.
        /// </summary>
        private void OnGotMessageSize()
        {
            bool notReadYet = false;
            // The varint is decoded from everything buffered. If its bytes are not all there yet,
            // ReadInt32 throws and the decode is retried later from the start.
            var codedInputStream = new CodedInputStream(this.data.ToArray());
            try
            {
                messageSize = codedInputStream.ReadInt32();
            }
            catch (Exception)
            {
                this.log.Info("Expecting another message size byte.");
                notReadYet = true;
            }

            if (notReadYet)
            {
                // Every buffered byte belongs to the unfinished size, so the next attempt waits
                // for at least one more byte.
                this.sizePacketSoFar = this.data.Count;
                state = ProcessingState.MCS_SIZE;
                WaitForData();
                return;
            }

            // Wipe out the part of the buffer we have read from.
            data = this.data.Slice((int)codedInputStream.Position);
            this.log.Info($"Proto size: {messageSize}");
            this.sizePacketSoFar = 0;

            if (messageSize > 0)
            {
                state = ProcessingState.MCS_PROTO_BYTES;
                WaitForData();
            }
            else
            {
                // No content, handle empty message immediately.
                this.OnGotMessageBytes();
            }
        }

        /// <summary>
        /// In new MCS version, we're expecting <c>length</c> bytes of
        /// data from the wire here.
        /// </summary>
        private void OnGotMessageBytes()
        {
            this.readTimeoutTimer.Stop();
            var protobuf = Base.Utils.BuildProtobufFromTag(this.messageTag);

            // A zero-length body is valid and yields a message with all fields at their defaults.
            // It is handled before the null check only because it requires a known tag.
            if (protobuf != null && this.messageSize == 0)
            {
                // This case can occur for a DataMessageStanza where the app has no
                // data, but uses collapsing or time-to-live.
                this.OnMessageBuilded(new ProtoMessageEventArgs(protobuf));
                this.GetNextMessage();
                return;
            }

            if (protobuf == null)
            {
                throw new InvalidOperationException($"Failed to extract protobuf bytes of type {this.messageTag}");
            }

            if (this.data.Count < this.messageSize)
            {
                this.log.Info($"Continuing data read.Buffer size is {this.data.Count}, expecting {this.messageSize}");
                this.readTimeoutTimer.Start();
                state = ProcessingState.MCS_PROTO_BYTES;
                WaitForData();
            }
            else
            {
                // Only messageSize bytes are consumed. The rest stays in data as the start of the
                // next message.
                var bytesBuffer = this.data.Take(this.messageSize).ToArray();
                this.data = this.data.Slice(this.messageSize);
                using (var codedInputStream = new CodedInputStream(bytesBuffer))
                {
                    protobuf.MergeFrom(codedInputStream);
                }

                this.OnMessageBuilded(new ProtoMessageEventArgs(protobuf));

                // The first LoginResponse marks the handshake as complete and unlocks SendMessage.
                // Later ones are only logged.
                if (this.messageTag == MCSProtoTag.LoginResponseTag)
                {
                    if (this.handshakeComplete)
                    {
                        this.log.Info("Unexpected login response.");
                    }
                    else
                    {
                        this.handshakeComplete = true;
                        this.log.Info("GCM Handshake complete.");
                        this.OnHandshakeCompleted();
                    }
                }

                this.GetNextMessage();
            }
        }

        /// <summary>
        /// Get next protocol buffer.
        /// </summary>
        private void GetNextMessage()
        {
            // Reset to the same defaults as the constructor. The next message has no version byte.
            this.messageTag = MCSProtoTag.HeartbeatPingTag;
            this.messageSize = 0;
            this.state = ProcessingState.MCS_TAG_AND_SIZE;
            this.WaitForData();
        }

        /// <summary>
        /// Processes the buffered data until an entire message has been handled.
        /// This function assumes that all message handlers retain a protobuf data contained
        /// within the data buffer. It's the message handlers reponsiblity to do some processing
        /// (ex...OnGotMessageBytes builds a protobuf from the buffered bytes) ... and
        /// consume protobuf data from the buffer. Once all read in data has been consumed
        /// switch the state of this class back to MCS_TAG_AND_SIZE to read in the next
        /// message (version data is different and must be handled separately).
        /// </summary>
        private void WaitForData()
        {
            this.log.Info($"Waiting for MCS data: state == {this.state}");

            // Minimum number of bytes required to process the current state.
            long minBytesNeeded = 0;

            switch (this.state)
            {
                case ProcessingState.MCS_VERSION_TAG_AND_SIZE:
                    // 3 bytes are required: version, tag, and at least one size byte.
                    minBytesNeeded = VersionPacketLen + TagPacketLen + SizePacketLenMin;
                    break;
                case ProcessingState.MCS_TAG_AND_SIZE:
                    minBytesNeeded = TagPacketLen + SizePacketLenMin;
                    break;
                case ProcessingState.MCS_SIZE:
                    // One byte more than was available on the last failed varint decode, up to 5
                    // size bytes in total.
                    minBytesNeeded = this.sizePacketSoFar + SizePacketLenMin;
                    break;
                case ProcessingState.MCS_PROTO_BYTES:
                    // Stop then Start restarts the 30 s window each time body bytes are awaited.
                    this.readTimeoutTimer.Stop();
                    this.readTimeoutTimer.Start();

                    minBytesNeeded = this.messageSize;
                    break;
                default:
                    return;
            }

            // With too few bytes the handler returns and sets isWaitingForData, so ReceiveAsync
            // calls back in once more data is appended.
            if (this.data.Count < minBytesNeeded)
            {
                // We haven't received enough bytes to start processing:
                // Do nothing.  ReceiveAsync will call this again when
                // more is available.
                this.log.Info($"Socket read finished prematurely.Waiting for {(int)(minBytesNeeded - this.data.Count)} more bytes");
                this.isWaitingForData = true;
                return;
            }

            this.log.Info($"Processing MCS data: state == {this.state}");

            switch (this.state)
            {
                // Each handler chains straight into the next stage, so one call can parse several
                // buffered messages in a row.
                case ProcessingState.MCS_VERSION_TAG_AND_SIZE:
                    OnGotVersion();
                    return;
                case ProcessingState.MCS_TAG_AND_SIZE:
                    OnGotMessageTag();
                    return;
                case ProcessingState.MCS_SIZE:
                    OnGotMessageSize();
                    return;
                case ProcessingState.MCS_PROTO_BYTES:
                    OnGotMessageBytes();
                    return;
                default:
                    throw new InvalidOperationException($"Unexpected state: {this.state}");
            }
        }

        /// <summary>
        /// Create a buffer to send data over the connection.
        /// </summary>
        /// <param name="messageTag">The message tag.</param>
        /// <param name="message">The message to send.</param>
        /// <returns>The buffer.</returns>
        private byte[] CreateBufferForSend(MCSProtoTag messageTag, IMessage message)
        {
            using (var stream = new MemoryStream())
            {
                var tagBuffer = new byte[1] { (byte)messageTag };
                stream.Write(tagBuffer, 0, tagBuffer.Length);
                // The body is prefixed with its length as a varint, matching the size field the
                // reader decodes.
                message.WriteDelimitedTo(stream);
                return stream.ToArray();
            }
        }

        /// <summary>
        /// Throws an exception if this instance has been disposed.
        /// </summary>
        private void ThrowIfDisposed()
        {
            if (this.disposed)
            {
                throw new ObjectDisposedException(this.GetType().Name);
            }
        }

        /// <summary>
        /// Creates a buffer to write.
        /// </summary>
        /// <param name="stream">The memory stream to write to.</param>
        /// <param name="messageTag">The type of message.</param>
        /// <param name="message">The message to write.</param>
        /// <returns>The packed buffer.</returns>
        private byte[] CreateBufferForSend(MemoryStream stream, MCSProtoTag messageTag, IMessage message)
        {
            var tagBuffer = new byte[1] { (byte)messageTag };
            stream.Write(tagBuffer, 0, tagBuffer.Length);
            message.WriteDelimitedTo(stream);
            return stream.ToArray();
        }

        /// <summary>
        /// Handles the <see cref="Timer.Elapsed"/> event.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The event data.</param>
        private void OnTimeout(object sender, System.Timers.ElapsedEventArgs e)
        {
            this.log.Info($"Timed out waiting for GCM Protocol buffer.");

            // The reconnect runs on the task runner rather than on the timer thread, so it is
            // serialized with the other posted work.
            this.taskRunner.Post(() =>
            {
                reconnectCallback(ConnectionResetReason.SOCKET_FAILURE);
            });
        }
    }
}
