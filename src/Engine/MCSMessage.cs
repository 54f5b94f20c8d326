/*
 * Pairs a protobuf with its MCS tag, so the message can be sized and deep-copied without knowing
 * its concrete type. The tag decides which type a clone is built as.
 */
using Firebase.Cloud.Messaging.Base;
using Google.Protobuf;

namespace Firebase.Cloud.Messaging.Engine
{
    /// <summary>
    /// An MCS message with its wire tag.
    /// </summary>
    public class MCSMessage
    {
        public MCSMessage(MCSProtoTag tag, IMessage protobuf)
        {
            this.Tag = tag;
            this.Protobuf = protobuf;
        }

        public MCSProtoTag Tag { get; }

        public IMessage Protobuf { get; }

        /// <summary>
        /// Serialized size of the protobuf alone, computed anew on each read.
        /// </summary>
        public int Size => this.Protobuf.CalculateSize();

        public IMessage CloneProtobuf()
        {
            IMessage clone = Base.Utils.BuildProtobufFromTag(this.Tag);
            clone.MergeFrom(new CodedInputStream(this.Protobuf.ToByteArray()));
            return clone;
        }
    }
}
