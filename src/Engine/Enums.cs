namespace Firebase.Cloud.Messaging.Engine
{
    public enum ConnectionResetReason
    {
        LOGIN_FAILURE,
        CLOSE_COMMAND,
        HEARTBEAT_FAILURE,
        SOCKET_FAILURE,
        NETWORK_CHANGE,
        NEW_HEARTBEAT_INTERVAL,
    }

    public enum MessageSendStatus
    {
        QUEUED,
        SENT,
        TTL_EXCEEDED,
        QUEUE_SIZE_LIMIT_REACHED,
        APP_QUEUE_SIZE_LIMIT_REACHED,
        MESSAGE_TOO_LARGE,
        NO_CONNECTION_ON_ZERO_TTL,
    }

    /// <summary>
    /// The states of <see cref="MCSClient"/>.
    /// </summary>
    public enum State
    {
        Unitialized,
        Loaded,
        Connecting,
        Connected,
    }

    /// <summary>
    /// What <see cref="ConnectionHandler"/> reads next.
    /// </summary>
    public enum ProcessingState
    {
        MCS_VERSION_TAG_AND_SIZE,
        MCS_TAG_AND_SIZE,
        MCS_SIZE,
        MCS_PROTO_BYTES,
    }

    /// <summary>
    /// The ids of the IQ stanza extensions that the server sends.
    /// </summary>
    public enum ServerExtensionTags
    {
        SELECTIVE_ACK = 12,
        STREAM_ACK = 13,
    }

    public enum ReceivedMessageType
    {
    }

    public static class RegistrationRequest
    {
        public enum Status
        {
        }
    }

    public static class UnregistrationRequest
    {
        public enum Status
        {
        }
    }
}
