/*
 * Signatures that tie the MCS engine parts together: reconnect and error notices, login request
 * building, send and heartbeat triggers, and reports of received or sent messages.
 */
using McsProto;

namespace Firebase.Cloud.Messaging.Engine
{
    public delegate void ReconnectCallback(ConnectionResetReason reason);

    public delegate LoginRequest LoginRequestBuilder();

    public delegate void ProtoSentCallback();

    public delegate void SendHeartbeat();

    public delegate void ErrorCallback();

    public delegate void MessageReceivedCallback(MCSMessage message);

    public delegate void MessageSentCallback(long deviceUserId, string appId, string messageId, MessageSendStatus status);
}
