namespace Firebase.Cloud.Messaging.Base
{
    /// <summary>
    /// The tag byte that precedes each MCS message on the wire.
    /// </summary>
    public enum MCSProtoTag : byte
    {
        HeartbeatPingTag = 0,
        HeartbeatAckTag = 1,
        LoginRequestTag = 2,
        LoginResponseTag = 3,
        CloseTag = 4,
        IqStanzaTag = 7,
        DataMessageStanzaTag = 8,
        StreamErrorStanzaTag = 10,
    }
}
