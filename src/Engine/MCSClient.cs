/*
 * Keeps a device's messaging session with the server: it logs in, numbers the packets in both
 * directions, acknowledges incoming messages and resends outgoing ones until the server confirms
 * them. Initialize restores stored credentials, pending acks and queued messages. Login then
 * connects, and the connection calls back into ResetStateAndBuildLoginRequest and
 * MaybeSendMessage. Incoming packets arrive through HandlePacketFromWire, which updates stream
 * ids, trims the resend queue and dispatches by packet type. Outgoing packets go through
 * SendMessage into toSend and then into toResend once written. The IGCMStore mirrors both queues
 * and is trimmed as the server confirms receipt.
 */
namespace Firebase.Cloud.Messaging.Engine {
	using Firebase.Cloud.Messaging.Base;
	using Firebase.Cloud.Messaging.EventArguments;
	using Firebase.Cloud.Messaging.Monitoring;
	using Google.Protobuf;
	using McsProto;
	using System;
	using System.Collections.Generic;
	using System.Linq;

	/// <summary>
	/// Methods other than Dispose and ToString expect calls from one sequence, because the queues
	/// and counters have no locking and deferred work goes through taskRunner.Post.
	/// </summary>
	public class MCSClient : IDisposable {

		private const string HeartbeatIntervalSettingName = "hbping";
		private const int NoCustomHeartbeat = 0;
		private const string LoginSettingDefaultName = "new_vc";
		private const string MCSCategory = "com.google.android.gsf.gtalkservice";
		private const string IdleNotification = "IdleNotification";
		private const string GCMFromField = "gcm@android.com";
		/// <summary>
		/// Once the count of incoming persistent ids not yet reported reaches a multiple of this,
		/// HandlePacketFromWire sends an explicit stream ack.
		/// </summary>
		private const int UnackedMessageBeforeStreamAck = 10;
		/// <summary>
		/// SendMessage rejects new messages while toSend already holds more than this many packets.
		/// </summary>
		private const int MaxSendQueueSize = 10 * 1024;
		/// <summary>
		/// Largest message size accepted by SendMessage; MCSMessage.Size is compared against it.
		/// </summary>
		private const int MaxMessageBytes = 4 * 1024;

		private readonly IFirebaseLog log;
		private readonly GCMStatsRecorder recorder;
		private readonly IGCMStore gcmStore;
		private readonly SequencedTaskRunner taskRunner;
		private readonly HeartbeatManager heartbeatManager;
		private readonly IConnection connection;
		private readonly SortedDictionary<string, int> customHeartbeatIntervals;
		private readonly List<string> restoredUnackedServerIds;

		private readonly HashSet<string> persistentIds;
		/// <summary>
		/// Maps an outgoing stream id to the incoming persistent ids whose receipt that packet
		/// reported. The server confirming that stream id lets those ids be dropped from the store.
		/// </summary>
		private readonly SortedDictionary<int, List<string>> ackedServerIds;
		/// <summary>
		/// Incoming persistent ids keyed by the incoming stream id they arrived on, held until the
		/// next outgoing packet reports them.
		/// </summary>
		private readonly SortedDictionary<int, string> unackedServerIds;
		/// <summary>
		/// Lets a newer data message with the same collapse key replace a queued one that has not
		/// been popped from toSend yet. PopMessageForSend removes the entry, so packets already
		/// written are never replaced.
		/// </summary>
		private readonly SortedDictionary<CollapseKey, ReliablePacketInfo> collapseKeyMap;

		/// <summary>
		/// Packets waiting to be written, in send order.
		/// </summary>
		private LinkedList<ReliablePacketInfo> toSend;
		/// <summary>
		/// Written packets that have a persistent id and still wait for a server ack, ordered by
		/// ascending stream id.
		/// </summary>
		private LinkedList<ReliablePacketInfo> toResend;

		private ulong androidId;
		private ulong securityToken;
		private bool disposed;

		/// <summary>
		/// Last device stream id that the server reported as received.
		/// </summary>
		private int lastDeviceToServerStreamIdReceived;
		/// <summary>
		/// Value of streamIdIn last reported to the server; SendPacketToWire compares against it to
		/// learn whether new incoming ids need recording.
		/// </summary>
		private int lastServerToDeviceStreamIdReceived;
		/// <summary>
		/// Starts at 1 because the login request is stream 1; SendPacketToWire pre-increments, so
		/// the first packet after login gets 2.
		/// </summary>
		private int streamIdOut;
		/// <summary>
		/// Counts incoming packets; set to 1 on the login response, then incremented for each later
		/// packet.
		/// </summary>
		private int streamIdIn;
		private long lastPersistentId;
		private State state;

		private ErrorCallback errorCallback;
		private MessageReceivedCallback messageReceivedCallback;
		private MessageSentCallback messageSentCallback;

		public MCSClient(SequencedTaskRunner taskRunner, GCMStatsRecorder recorder, IGCMStore gcmStore, Func<LoginRequestBuilder, ProtoSentCallback, IConnection> connectionFactory, IFirebaseLog log) {
			this.taskRunner = taskRunner;
			this.log = log;
			this.recorder = recorder;
			this.gcmStore = gcmStore;
			this.persistentIds = new HashSet<string>();

			this.heartbeatManager = new HeartbeatManager(taskRunner, log);
			this.ackedServerIds = new SortedDictionary<int, List<string>>();
			this.unackedServerIds = new SortedDictionary<int, string>();
			this.toSend = new LinkedList<ReliablePacketInfo>();
			this.toResend = new LinkedList<ReliablePacketInfo>();
			this.collapseKeyMap = new SortedDictionary<CollapseKey, ReliablePacketInfo>(new CollapseKeyComparer());
			this.customHeartbeatIntervals = new SortedDictionary<string, int>();
			this.restoredUnackedServerIds = new List<string>();

			// The connection receives the login builder and the send routine as callbacks, so it
			// must exist only after the collections above are ready.
			this.connection = connectionFactory(this.ResetStateAndBuildLoginRequest, this.MaybeSendMessage);
			this.connection.MessageReceived += this.ConnectionHandlerMessageReceived;
		}

		public void Dispose() {
			this.Dispose(true);
			GC.SuppressFinalize(this);
		}

		public void SendHeartbeat() {
			this.ThrowIfDisposed();
			this.SendMessage(new MCSMessage(MCSProtoTag.HeartbeatPingTag, new HeartbeatPing()));
		}

		/// <summary>
		/// Given to the heartbeat manager on login so that a missed heartbeat resets the
		/// connection.
		/// </summary>
		public void OnConnectionResetByHeartbeat(ConnectionResetReason reason) {
			this.ThrowIfDisposed();
			this.connection.SignalConnectionReset(reason);
		}

		/// <summary>
		/// Only valid once, in the Unitialized state. It moves to Loaded even when no credentials
		/// are present.
		/// </summary>
		public void Initialize(ErrorCallback errorCallback, MessageReceivedCallback messageReceivedCallback, MessageSentCallback messageSentCallback, LoadResult loadResult) {
			this.ThrowIfDisposed();

			Check.Equal(this.state, State.Unitialized);
			this.state = State.Loaded;
			this.errorCallback = errorCallback;
			this.messageReceivedCallback = messageReceivedCallback;
			this.messageSentCallback = messageSentCallback;
			this.streamIdOut = 1;

			androidId = loadResult.AndroidId;
			securityToken = loadResult.SecurityToken;

			// An id of zero means nothing was stored, so no pending acks or messages are restored.
			if (androidId == 0) {
				// First start case.
				log.Info("No device credentials found, assuming new client.");
				return;
			}

			Check.NotEqual(0, securityToken, "Security token invalid, while android id is non-zero");

			string loadEventMessage = string.Format("RMQ Load finished with {0} incoming acks pending and {1} outgoing messages pending.",loadResult.IncomingMessages.Count, loadResult.OutgoingMessages.Count);
			log.Info(loadEventMessage);

			// Store acked msgs received in and idle RMQ stream for reporting back when the connection is established.
			restoredUnackedServerIds.AddRange(loadResult.IncomingMessages);

			// Keyed by numeric persistent id, so restored messages queue in the order their ids
			// were generated. For example, ids 200 and 150 queue as 150 then 200.
			var sortedMessages = new SortedDictionary<ulong, IMessage>();
			var expiredMessages = new List<string> ();

			foreach (KeyValuePair<string, IMessage> entry in loadResult.OutgoingMessages) {
				ulong persistentId = 0;
				// An id that is not a decimal number aborts the whole restore through the error
				// callback. Intervals and later messages are then left unloaded.
				if (!ulong.TryParse(entry.Key,out persistentId)) {
					log.Info("Invalid restored message.");
					errorCallback.Invoke();
					return;
				}

				if (Utils.HasTTLExpired(entry.Value)) {
					expiredMessages.Add(entry.Key);
					this.NotifyMessageSendStatus(entry.Value, MessageSendStatus.TTL_EXCEEDED);
				} else {
					sortedMessages[persistentId] = entry.Value;
				}
			}

			if (expiredMessages.Count != 0) {
				// Remove in bulk the stored messages that expired.
				this.gcmStore.RemoveOutgoingMessages(expiredMessages, this.OnGCMUpdateFinished);
			}

			foreach (KeyValuePair<ulong, IMessage> persistentIdAndMessage in sortedMessages) {
				string persistentId = persistentIdAndMessage.Key.ToString();
				MCSProtoTag tag = Utils.GetMCSProtoTag(persistentIdAndMessage.Value).Value;
				// Stream id 0 because the packet has not been written yet; SendPacketToWire
				// assigns the real one.
				ReliablePacketInfo outgoingMessage = new ReliablePacketInfo(0, persistentId, tag, persistentIdAndMessage.Value);

				this.toSend.AddLast(outgoingMessage);

				DataMessageStanza dataMessage = outgoingMessage.Protobuf as DataMessageStanza;
				if (dataMessage != null) {
					CollapseKey collapseKey = new CollapseKey(dataMessage);
					if (collapseKey.IsValid()) {
						this.collapseKeyMap[collapseKey] = outgoingMessage;
					}
				}
			}

			foreach (KeyValuePair<string, int> pair in loadResult.HeartbeatIntervals) {
				this.customHeartbeatIntervals.Add(pair.Key, pair.Value);
			}

			// Zero when no intervals were stored; otherwise the smallest, e.g. {a: 60000, b:
			// 30000} gives 30000.
			int minHeartbeatIntervalMs = this.GetMinHeartbeatIntervalMs();
			this.heartbeatManager.SetClientHeartbeatIntervalMs(minHeartbeatIntervalMs);
		}

		/// <summary>
		/// Requires Loaded. A stored id or token may only be replaced when it is zero, and restored
		/// acks need a non-zero id. Moves to Connecting before asking the connection to connect.
		/// </summary>
		public void Login(ulong androidId, ulong securityToken) {
			this.ThrowIfDisposed();

			Check.Equal(this.state, State.Loaded);
			Check.IsTrue(this.androidId == 0 || this.androidId == androidId);
			Check.IsTrue(this.securityToken == 0 || this.securityToken == securityToken);

			// Both values are copied only when both differ from the stored ones, which after the
			// checks above means the stored pair was zero.
			if (androidId != this.androidId && securityToken != this.securityToken) {
				this.androidId = androidId;
				this.securityToken = securityToken;
			}

			Check.IsTrue(this.androidId != 0 || this.restoredUnackedServerIds.Count == 0);
			state = State.Connecting;
			this.connection.Connect();
		}

		public override string ToString() {
			return this.state.ToString();
		}

		/// <summary>
		/// Disposing only unhooks the receive handler and disposes the heartbeat manager. Public
		/// methods and MaybeSendMessage then throw ObjectDisposedException.
		/// </summary>
		protected virtual void Dispose(bool disposing) {
			if (!this.disposed) {

				if (disposing) {
					this.connection.MessageReceived -= this.ConnectionHandlerMessageReceived;
					this.heartbeatManager.Dispose();
				}

				this.disposed = true;
			}
		}

		private void ConnectionHandlerMessageReceived(object sender, ProtoMessageEventArgs message) {
			this.HandlePacketFromWire(message.Protobuf);
		}

		/// <summary>
		/// The ids passed in tell the server which of its messages this device already received, so
		/// they need not be sent again.
		/// </summary>
		private LoginRequest BuildLoginRequest(IEnumerable<string> receivedPersistentIds) {
			LoginRequest request = new LoginRequest() {
				AdaptiveHeartbeat = false,
				AuthService = LoginRequest.Types.AuthService.AndroidId,
				AuthToken = this.securityToken.ToString(),
				Id = "chrome-" + "63.0.3234.0",
				Domain = "mcs.android.com",
				DeviceId = "android-" + androidId.ToString("x"),
				NetworkType = 1,
				Resource = androidId.ToString(),
				User = androidId.ToString(),
				UseRmq2 = true,
			};

			request.Setting.Add(new Setting() {
				Name = LoginSettingDefaultName,
				Value = "1",
			});

			foreach (string id in receivedPersistentIds) {
				request.ReceivedPersistentId.Add(id);
			}

			return request;
		}

		private void ThrowIfDisposed() {
			if (this.disposed) {
				throw new ObjectDisposedException(this.GetType().Name);
			}
		}

		/// <summary>
		/// Each incoming packet is handled in three steps. First, the last stream id it carries
		/// acks our outgoing packets. Second, it is counted as the next incoming stream id and its
		/// persistent id recorded. Third, it is handled by its concrete type.
		/// </summary>
		private void HandlePacketFromWire(IMessage protobuf) {
			if (protobuf == null) {
				return;
			}

			MCSProtoTag? type = Utils.GetMCSProtoTag(protobuf);
			string persistentId = Utils.GetPersistentId(protobuf);
			int lastStreamIdReceived = Utils.GetLastStreamIdReceived(protobuf);

			// Handle the stream ID of the message.
			if (lastStreamIdReceived != 0) {
				this.lastDeviceToServerStreamIdReceived = lastStreamIdReceived;
				this.HandleStreamAck(lastStreamIdReceived);

				// Ids at or below the acked stream id are now confirmed; the list is copied before
				// removing because the dictionary cannot change while enumerated.
				foreach (int key in this.ackedServerIds.Where(pair => pair.Key <= lastStreamIdReceived).Select(pair => pair.Key).ToList()) {
					this.ackedServerIds.Remove(key);
				}
			}

			this.streamIdIn++;
			if (!string.IsNullOrEmpty(persistentId)) {
				// Stored right away so that a restart can still report the id to the server even
				// before it is acked.
				this.unackedServerIds[this.streamIdIn] = persistentId;

				this.gcmStore.AddIncomingMessage(persistentId, this.OnGCMUpdateFinished);
			}

			string nonNullPersistentId = string.IsNullOrEmpty(persistentId) ? "NULL" : persistentId;
			string message = "Received message of type " + protobuf.GetType().Name + " with persistent id " + nonNullPersistentId + ", " +
							 string.Format("stream id {0} ", this.streamIdIn) +
							 string.Format("and last stream id received {0}", lastStreamIdReceived);
			this.log.Info(message);

			// Ack the message
			if ((this.unackedServerIds.Count > 0 && this.unackedServerIds.Count % UnackedMessageBeforeStreamAck == 0) || Utils.IsImmediateAckRequested(protobuf)) {
				this.SendMessage(new MCSMessage(MCSProtoTag.IqStanzaTag, Utils.BuildStreamAck()));
			}

			// Any incoming packet counts as proof that the connection is alive, not only a
			// heartbeat ack.
			this.heartbeatManager.OnHeartbeatAcked();

			LoginResponse loginResponse = protobuf as LoginResponse;
			if (loginResponse != null) {
				Check.Equal(State.Connecting, this.state);

				this.log.Info("Received login response:");
				this.log.Info("Id: " + loginResponse.Id);
				this.log.Info(string.Format("Timestamp: {0}", loginResponse.ServerTimestamp));

				if (loginResponse.Error != null && loginResponse.Error.Code != 0) {
					// A failed login drops back to Unitialized, so Initialize-state checks fail
					// until a new client is made.
					this.state = State.Unitialized;
					this.log.Warn(string.Format("Error code: {0}", loginResponse.Error.Code));
					this.log.Warn("Error message: " + loginResponse.Error.Message);

					this.log.Warn("Failed to log in to GCM, resetting connection.");
					this.connection.SignalConnectionReset(ConnectionResetReason.LOGIN_FAILURE);
					this.errorCallback.Invoke();

					return;
				}

				if (loginResponse.HeartbeatConfig != null) {
					this.heartbeatManager.UpdateHeartbeatConfig(loginResponse.HeartbeatConfig);
				}

				this.state = State.Connected;
				// The login response is incoming stream 1, and nothing may have been written yet,
				// so streamIdOut is still 1.
				this.streamIdIn = 1;
				Check.Equal(1, this.streamIdOut);
				this.messageReceivedCallback(new MCSMessage(type.Value, protobuf));

				if (this.toSend.Count != 0) {
					// Posted rather than called so queued messages go out after this packet's
					// handling finishes.
					this.taskRunner.Post(() => this.MaybeSendMessage());
				}

				this.heartbeatManager.Start(this.SendHeartbeat, this.OnConnectionResetByHeartbeat);
				return;
			}

			if (protobuf is HeartbeatPing) {
				Check.GreaterOrEqual(this.streamIdIn, 1);
				this.log.Info("Received heartbeat ping, sending ack.");
				this.SendMessage(new MCSMessage(MCSProtoTag.HeartbeatAckTag, new HeartbeatAck()));
				return;
			}

			if (protobuf is HeartbeatAck) {
				Check.GreaterOrEqual(this.streamIdIn, 1);
				this.log.Info("Received heartbeat ack.");
				return;
			}

			if (protobuf is Close) {
				this.log.Info("Received close command, resetting connection.");
				// Back to Loaded, not Connecting; ResetStateAndBuildLoginRequest sets Connecting
				// again when a new login is built.
				this.state = State.Loaded;
				this.connection.SignalConnectionReset(ConnectionResetReason.CLOSE_COMMAND);
				return;
			}

			IqStanza iqStanza = protobuf as IqStanza;
			if (iqStanza != null) {
				Check.GreaterOrEqual(this.streamIdIn, 1);

				var extension = iqStanza.Extension;

				switch (extension.Id) {
					case (int)ServerExtensionTags.SELECTIVE_ACK: {
							List<string> idList;
							if (this.BuildPersistentIdListFromProto(extension.Data, out idList)) {
								this.HandleSelectiveAck(idList);
							}

							break;
						}

					case (int)ServerExtensionTags.STREAM_ACK:
						// Do nothing.
						break;

					default:
						this.log.Info(string.Format("Received invalid iq stanza extension {0}", extension.Id));
						break;
				}

				return;
			}

			DataMessageStanza dataMessage = protobuf as DataMessageStanza;
			if (dataMessage != null) {
				Check.GreaterOrEqual(this.streamIdIn, 1);

				// Control messages in this category are answered here and never reach the receive
				// callback.
				if (dataMessage.Category == MCSClient.MCSCategory) {
					this.HandleMCSDataMessage(dataMessage);
				} else {
					this.taskRunner.Post(() => this.messageReceivedCallback(new MCSMessage(type.Value, protobuf)));
				}

				return;
			}

			this.log.Info(string.Format("Received unexpected message of type {0}", protobuf));
		}

		/// <summary>
		/// Pops resend entries from the front while their stream id is at or below the acked one.
		/// For example, stream ids [2, 3, 5] acked up to 3 leave only 5. Acked messages are
		/// reported SENT and removed from the store.
		/// </summary>
		private void HandleStreamAck(int lastStreamIdReceived) {
			List<string> ackedPersistentIds = new List<string>();
			List<int> ackedStreamIds = new List<int>();

			while (this.toResend.Count != 0 && this.toResend.First.Value.StreamId <= lastStreamIdReceived) {
				ReliablePacketInfo packetInfo = this.toResend.First.Value;
				ackedPersistentIds.Add(packetInfo.PersistentId);
				ackedStreamIds.Add(packetInfo.StreamId);
				this.NotifyMessageSendStatus(packetInfo.Protobuf, MessageSendStatus.SENT);
				this.toResend.RemoveFirst();
			}

			string message = string.Format("Server acked {0} outgoing messages {1} remaining unacked", ackedPersistentIds.Count, this.toResend.Count);
			this.log.Info(message);

			this.gcmStore.RemoveOutgoingMessages(ackedPersistentIds, this.OnGCMUpdateFinished);

			// The same stream id also confirms the incoming ids that those packets reported.
			this.HandleServerConfirmedReceipt(lastStreamIdReceived);
		}

		/// <summary>
		/// Order of checks: queue size, message size, then delivery mode. A positive TTL makes the
		/// message reliable: it gets a persistent id, is stored, and may replace a queued one with
		/// the same collapse key. A zero TTL message is dropped unless the endpoint is reachable
		/// now.
		/// </summary>
		private void SendMessage(MCSMessage message) {
			long ttl = Utils.GetTTL(message.Protobuf);
			Check.GreaterOrEqual(ttl, 0);

			if (toSend.Count > MaxSendQueueSize) {
				this.NotifyMessageSendStatus(message.Protobuf, MessageSendStatus.QUEUE_SIZE_LIMIT_REACHED);
				return;
			}

			if (message.Size > MaxMessageBytes) {
				this.NotifyMessageSendStatus(message.Protobuf, MessageSendStatus.MESSAGE_TOO_LARGE);
				return;
			}

			// The queued packet holds a clone, so later changes to the caller's message do not
			// affect it.
			ReliablePacketInfo packetInfo = new ReliablePacketInfo(message.Tag, message.CloneProtobuf());

			if (ttl > 0) {
				// Only data message stanzas may carry a positive TTL.
				Check.Equal(message.Tag, MCSProtoTag.DataMessageStanzaTag);

				CollapseKey collapseKey = new CollapseKey((DataMessageStanza)packetInfo.Protobuf);

				if (collapseKey.IsValid() && this.collapseKeyMap.ContainsKey(collapseKey)) {
					ReliablePacketInfo existingMessage = this.collapseKeyMap[collapseKey];

					this.log.Info("Found matching collapse key, Reusing persistent id of " + existingMessage.PersistentId);
					// The replacement keeps the old persistent id and queue position, so it goes
					// out once under the old id.
					existingMessage.Protobuf = packetInfo.Protobuf;
					Utils.SetPersistentId(existingMessage.Protobuf, existingMessage.PersistentId);

					this.gcmStore.OverwriteOutgoingMessage(existingMessage.PersistentId, message, this.OnGCMUpdateFinished);
					return;
				}

				string persistentId = this.GetNextPersistentId();
				this.log.Info("Setting persistent id to " + persistentId);

				packetInfo.PersistentId = persistentId;
				Utils.SetPersistentId(packetInfo.Protobuf, persistentId);
				// A false result from the store rejects the message before it is queued.
				if (!this.gcmStore.AddOutgoingMessage(persistentId, new MCSMessage(message.Tag, packetInfo.Protobuf), this.OnGCMUpdateFinished)) {
					this.NotifyMessageSendStatus(message.Protobuf, MessageSendStatus.APP_QUEUE_SIZE_LIMIT_REACHED);
					return;
				}

				if (collapseKey.IsValid()) {
					this.collapseKeyMap[collapseKey] = packetInfo;
				}
			} else if (!this.connection.IsEndpointReachable()) {
				this.log.Info("No active connection, dropping message.");
				this.NotifyMessageSendStatus(message.Protobuf, MessageSendStatus.NO_CONNECTION_ON_ZERO_TTL);
				return;
			}

			this.toSend.AddLast(packetInfo);

			this.NotifyMessageSendStatus(message.Protobuf, MessageSendStatus.QUEUED);
			// Tries to write at once; if the endpoint is down the packet stays queued.
			this.MaybeSendMessage();
		}

		private string GetNextPersistentId() {
			// Tick counts are decimal digits only, so Initialize can parse them back as ulong and
			// sort by them. Each id is above the last, so two taken within one clock step differ.
			this.lastPersistentId = Math.Max(DateTime.UtcNow.Ticks, this.lastPersistentId + 1);
			return this.lastPersistentId.ToString();
		}

		/// <summary>
		/// Returns false when the SelectiveAck payload is missing required fields. An empty id
		/// inside a valid payload fails the check.
		/// </summary>
		private bool BuildPersistentIdListFromProto(ByteString bytes, out List<string> idList) {
			idList = new List<string>();
			SelectiveAck selectiveAck = new SelectiveAck();
			selectiveAck.MergeFrom(bytes);
			if (!selectiveAck.IsInitialized()) {
				return false;
			}

			foreach (string id in selectiveAck.Id) {
				Check.IsTrue(!string.IsNullOrEmpty(id));
				idList.Add(id);
			}

			return true;
		}

		/// <summary>
		/// Matches acked ids against the front of toResend, stopping at the first packet not acked.
		/// Only when that pass finds no mismatch does it also match the front of toSend. For
		/// example, toResend [A, B, C] with acks {A, B} reports A and B as SENT and leaves C.
		/// </summary>
		private void HandleSelectiveAck(List<string> idList) {
			HashSet<string> idSet = new HashSet<string>(idList);

			int greatestDeviceStreamIdAcked = 0;

			bool resendMismatch = false;
			while (this.toResend.Count > 0 && idSet.Count > 0) {
				// Compare the IDs to resend to the ids of messages acked by the server.
				ReliablePacketInfo packetInfo = this.toResend.First.Value;
				if (idSet.Contains(packetInfo.PersistentId)) {
					idSet.Remove(packetInfo.PersistentId);
					this.NotifyMessageSendStatus(packetInfo.Protobuf, MessageSendStatus.SENT);
					int streamId = packetInfo.StreamId;
					if (streamId > greatestDeviceStreamIdAcked) {
						greatestDeviceStreamIdAcked = streamId;
					}

					this.toResend.RemoveFirst();
				} else {
					resendMismatch = true;
					break;
				}
			}

			// Packets in toSend still have stream id 0, so they do not raise
			// greatestDeviceStreamIdAcked.
			while (!resendMismatch && (this.toSend.Count > 0) && (idSet.Count > 0)) {
				// Compare the IDs to send to the ids of messages acked by the server.
				ReliablePacketInfo packetInfo = this.toSend.First.Value;
				if (idSet.Contains(packetInfo.PersistentId)) {
					idSet.Remove(packetInfo.PersistentId);
					this.NotifyMessageSendStatus(packetInfo.Protobuf, MessageSendStatus.SENT);
					int streamId = packetInfo.StreamId;
					if (streamId > greatestDeviceStreamIdAcked) {
						greatestDeviceStreamIdAcked = streamId;
					}

					this.PopMessageForSend();
				} else {
					break;
				}
			}

			if (greatestDeviceStreamIdAcked > 0) {
				this.HandleServerConfirmedReceipt(greatestDeviceStreamIdAcked);
			}

			List<string> idListToRemove = new List<string>();

			// Ids left in idSet matched no queued packet, so only the matched ones are removed
			// from the store. When every id matched, the whole list is removed.
			if (idSet.Count > 0) {
				foreach (string id in idList) {
					if (!idSet.Contains(id)) {
						idListToRemove.Add(id);
					}
				}
			} else {
				idListToRemove = idList;
			}

			string message = string.Format("Server acked {0} messages, {1} remaining unacked.", idListToRemove.Count, this.toResend.Count);
			log.Info(message);

			// Remove the messages acked by the server from the store.
			this.gcmStore.RemoveOutgoingMessages(idListToRemove, OnGCMUpdateFinished);

			// Move any remaining unacked messages back to the toSend queue and resend them.
			this.log.Info(string.Format("Resending {0} messages.", this.toResend.Count));
			// Taking from the back and inserting at the front keeps the original order ahead of
			// newer toSend packets: toResend [C, D] and toSend [E] give [C, D, E].
			while (this.toResend.Count != 0) {
				this.toSend.AddFirst(this.toResend.Last.Value);
				this.toResend.RemoveLast();
			}

			this.taskRunner.Post(() => {
				this.MaybeSendMessage();
			});
		}

		/// <summary>
		/// Every packet leaving toSend also leaves the collapse key map, so a later message with
		/// the same key gets a new persistent id.
		/// </summary>
		private ReliablePacketInfo PopMessageForSend() {
			ReliablePacketInfo packetInfo = this.toSend.First.Value;
			this.toSend.RemoveFirst();

			if (packetInfo.Tag == MCSProtoTag.DataMessageStanzaTag) {
				CollapseKey collapseKey = new CollapseKey((DataMessageStanza)packetInfo.Protobuf);

				if (collapseKey.IsValid()) {
					this.collapseKeyMap.Remove(collapseKey);
				}
			}

			return packetInfo;
		}

		/// <summary>
		/// Releases every group of incoming ids recorded under an outgoing stream id at or below
		/// the confirmed one. A copy is iterated because entries are removed along the way. Keys
		/// are ascending, so the first larger key ends the walk.
		/// </summary>
		private void HandleServerConfirmedReceipt(int deviceStreamId) {
			List<string> idsToConfirm = new List<string>();

			foreach (KeyValuePair<int, List<string>> pair in new SortedDictionary<int, List<string>>(this.ackedServerIds)) {
				int ackingStreamId = pair.Key;

				if (ackingStreamId > deviceStreamId) {
					break;
				}

				idsToConfirm.AddRange(pair.Value);
				this.ackedServerIds.Remove(ackingStreamId);
			}

			this.log.Info(string.Format("Server confirmed receipt of {0} acknowledged server messages.", idsToConfirm.Count));
			this.gcmStore.RemoveIncomingMessages(idsToConfirm, this.OnGCMUpdateFinished);
		}

		/// <summary>
		/// Answers a control message that carries the idle notification key with the key set to
		/// false. The reply has zero TTL, so it is only sent while the endpoint is reachable.
		/// </summary>
		private void HandleMCSDataMessage(DataMessageStanza dataMessage) {
			DataMessageStanza response = new DataMessageStanza();
			response.From = MCSClient.GCMFromField;
			// The sent field is in seconds since the Unix epoch.
			response.Sent = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
			response.Ttl = 0;

			bool sendIdleNotification = false;
			foreach (var appData in dataMessage.AppData) {
				if (appData.Key == MCSClient.IdleNotification) {
					sendIdleNotification = true;

					var newApp = new AppData();
					newApp.Key = IdleNotification;
					newApp.Value = "false";
					response.AppData.Add(newApp);
					response.Category = MCSClient.MCSCategory;
				}
			}

			if (sendIdleNotification) {
				this.SendMessage(new MCSMessage(MCSProtoTag.DataMessageStanzaTag, response));
			}
		}

		/// <summary>
		/// Writes at most one packet per call. An expired packet is dropped and a new attempt is
		/// posted. It is also handed to the connection factory as the sent callback.
		/// </summary>
		private void MaybeSendMessage() {
			this.ThrowIfDisposed();

			if (this.toSend.Count == 0) {
				return;
			}

			if (!this.connection.IsEndpointReachable()) {
				return;
			}

			ReliablePacketInfo packetInfo = this.PopMessageForSend();

			if (Utils.HasTTLExpired(packetInfo.Protobuf)) {
				Check.IsTrue(!string.IsNullOrEmpty(packetInfo.PersistentId));

				this.log.Info("Dropping expired message " + packetInfo.PersistentId + ".");
				this.NotifyMessageSendStatus(packetInfo.Protobuf, MessageSendStatus.TTL_EXCEEDED);
				this.gcmStore.RemoveOutgoingMessage(packetInfo.PersistentId, this.OnGCMUpdateFinished);
				this.taskRunner.Post(() => this.MaybeSendMessage());
			} else {
				this.log.Info("Pending output message found, sending.");
				if (!string.IsNullOrEmpty(packetInfo.PersistentId)) {
					// Only packets with a persistent id wait for an ack; zero TTL packets are
					// written once and forgotten.
					this.toResend.AddLast(packetInfo);
				}

				this.SendPacketToWire(packetInfo);
			}
		}

		private void SendPacketToWire(ReliablePacketInfo packetInfo) {
			// Every written packet takes the next outgoing stream id, which the server later acks.
			packetInfo.StreamId = ++this.streamIdOut;
			this.log.Info("Sending packet of type " + packetInfo.Protobuf.GetType().Name);

			if (packetInfo.Tag == MCSProtoTag.DataMessageStanzaTag) {
				DataMessageStanza dataMessage = (DataMessageStanza)packetInfo.Protobuf;
				long sent = dataMessage.Sent;

				Check.Greater(sent, 0);

				// Seconds between the message's sent time and now, e.g. sent 1000 and now 1012
				// gives 12.
				int timeInQueue = (int)(DateTimeOffset.UtcNow.ToUnixTimeSeconds() - sent);

				this.log.Info(string.Format("Message was queued for {0} seconds.", timeInQueue));

				dataMessage.Queued = timeInQueue;

				this.recorder.RecordDataSentToWire(dataMessage.Category, dataMessage.To, dataMessage.Id, timeInQueue);
			}

			this.log.Info(string.Format("Setting last stream id received to {0}", this.streamIdIn));
			// Every outgoing packet carries the latest incoming stream id, acking the server's
			// packets up to it.
			Utils.SetLastStreamIdReceived(packetInfo.Protobuf, this.streamIdIn);

			// When new incoming packets arrived since the last report, their pending ids are moved
			// under this packet's stream id and await the server's confirmation of it.
			if (this.streamIdIn != this.lastServerToDeviceStreamIdReceived) {
				this.lastServerToDeviceStreamIdReceived = this.streamIdIn;

				List<string> ids = new List<string>();

				foreach (KeyValuePair<int, string> pair in this.unackedServerIds) {
					Check.LessOrEqual(pair.Key, this.lastServerToDeviceStreamIdReceived);

					ids.Add(pair.Value);
				}

				this.unackedServerIds.Clear();
				this.ackedServerIds[this.streamIdOut] = ids;
			}

			this.connection.SendMessage(packetInfo.Protobuf);
		}

		private void NotifyMessageSendStatus(IMessage protobuf, MessageSendStatus status) {
			// Only data message stanzas are reported; other packet types return here.
			if (Utils.GetMCSProtoTag(protobuf) != MCSProtoTag.DataMessageStanzaTag) {
				return;
			}
			DataMessageStanza dataMessage = (DataMessageStanza)protobuf;
			this.recorder.RecordNotifySendStatus(dataMessage.Category, dataMessage.To, dataMessage.Id, status, protobuf.CalculateSize(), dataMessage.Ttl);
			this.messageSentCallback(dataMessage.DeviceUserId, dataMessage.Category, dataMessage.Id, status);
		}

		private void OnGCMUpdateFinished(bool success) {
			if (!success) {
				this.log.Info("GCM Update failed!");
			}
		}

		private int GetMinHeartbeatIntervalMs() {
			if (this.customHeartbeatIntervals.Count == 0) {
				return MCSClient.NoCustomHeartbeat;
			}

			return this.customHeartbeatIntervals.Select(kvp => kvp.Value).Min();
		}

		/// <summary>
		/// Handed to the connection factory as the login builder. It zeroes the stream counters and
		/// stops heartbeats. It gathers every incoming id not yet confirmed for the login request
		/// and requeues all unacked outgoing packets.
		/// </summary>
		private LoginRequest ResetStateAndBuildLoginRequest() {
			this.ThrowIfDisposed();

			this.streamIdIn = 0;
			this.streamIdOut = 1;
			this.lastDeviceToServerStreamIdReceived = 0;
			this.lastServerToDeviceStreamIdReceived = 0;
			this.heartbeatManager.Stop();

			foreach (var pair in this.unackedServerIds) {
				this.restoredUnackedServerIds.Add(pair.Value);
			}

			this.unackedServerIds.Clear();
			foreach (var pair in this.ackedServerIds) {
				this.restoredUnackedServerIds.AddRange(pair.Value);
			}

			this.ackedServerIds.Clear();

			LoginRequest request = this.BuildLoginRequest(this.restoredUnackedServerIds);

			if (this.heartbeatManager.HasClientHeartbeatInterval()) {
				int heartbeatIntervalMs = this.heartbeatManager.GetClientHeartbeatIntervalMs();
				Setting heartbeatSetting = new Setting() {
					Name = HeartbeatIntervalSettingName,
					Value = heartbeatIntervalMs.ToString(),
				};

				request.Setting.Add(heartbeatSetting);
			}

			// The login request is outgoing stream 1, so confirmation of stream 1 releases these
			// ids from the store.
			this.ackedServerIds[this.streamIdOut] = new List<string>(restoredUnackedServerIds);
			this.restoredUnackedServerIds.Clear();

			while (this.toResend.Count != 0) {
				this.toSend.AddFirst(this.toResend.Last.Value);
				this.toResend.RemoveLast();
			}

			var pendingMessages = new LinkedList<ReliablePacketInfo>();
			var expiredPersistentIds = new List<string>();

			// Only packets with a positive, unexpired TTL survive the reset. Zero TTL and expired
			// packets are reported as TTL_EXCEEDED, and those with a persistent id are removed
			// from the store.
			while (this.toSend.Count != 0) {
				ReliablePacketInfo pendingMessage = this.PopMessageForSend();

				if (((Utils.GetTTL(pendingMessage.Protobuf) > 0) && !Utils.HasTTLExpired(pendingMessage.Protobuf))) {
					pendingMessages.AddLast(pendingMessage);
				} else {
					if (!string.IsNullOrEmpty(pendingMessage.PersistentId)) {
						expiredPersistentIds.Add(pendingMessage.PersistentId);
					}

					this.NotifyMessageSendStatus(pendingMessage.Protobuf, MessageSendStatus.TTL_EXCEEDED);
				}
			}

			if (expiredPersistentIds.Count != 0) {
				log.Info(string.Format("Connection reset, {0} messages expired.", expiredPersistentIds.Count));
				this.gcmStore.RemoveOutgoingMessages(expiredPersistentIds, this.OnGCMUpdateFinished);
			}

			this.toSend = new LinkedList<ReliablePacketInfo>(pendingMessages);

			string message = string.Format("Resetting state, with {0} incoming acks pending, and {1} pending outgoing messages.", request.ReceivedPersistentId.Count, this.toSend.Count);
			log.Info(message);

			// Set here as well as in Login, so a reset after a close or a drop also expects a
			// login response.
			this.state = State.Connecting;

			return request;
		}
	}
}
