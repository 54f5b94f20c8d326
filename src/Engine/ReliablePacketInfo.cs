using Firebase.Cloud.Messaging.Base;
using Google.Protobuf;

namespace Firebase.Cloud.Messaging.Engine
{
    /// <summary>
    /// An outgoing packet with the stream id it was written under and its persistent id.
    /// </summary>
    public class ReliablePacketInfo
    {
        public ReliablePacketInfo(MCSProtoTag tag, IMessage protobuf)
            : this(0, null, tag, protobuf)
        {
        }

        public ReliablePacketInfo(int streamId, string persistentId, MCSProtoTag tag, IMessage protobuf)
        {
            this.StreamId = streamId;
            this.PersistentId = persistentId;
            this.Tag = tag;
            this.Protobuf = protobuf;
        }

        public int StreamId { get; set; }

        public string PersistentId { get; set; }

        public MCSProtoTag Tag { get; }

        public IMessage Protobuf { get; set; }
    }
}
