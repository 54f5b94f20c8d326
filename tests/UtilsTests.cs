/*
 * Unit tests for extension methods on the messaging protocol types and for the byte and Base64
 * helpers, each checking return values, edge cases and round trips on small fixed inputs.
 */
using System;
using Firebase.Cloud.Messaging.Base;
using Firebase.Cloud.Messaging.Utils;
using McsProto;
using Xunit;
using MessageUtils = Firebase.Cloud.Messaging.Base.Utils;

namespace Firebase.Cloud.Messaging.Tests
{
    public class UtilsTests
    {
        /// <summary>
        /// Current Unix time in seconds, the same scale as the Sent timestamps that HasTTLExpired
        /// compares against.
        /// </summary>
        static long NowSeconds => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

        [Fact]
        public void TtlRules()
        {
            // With no Ttl set, a data message reports 86400 seconds, and a Ttl above that limit
            // throws instead of being clamped.
            Assert.Equal(86400, new DataMessageStanza().GetTTL());
            Assert.Equal(60, new DataMessageStanza { Ttl = 60 }.GetTTL());
            Assert.Equal(0, new HeartbeatPing().GetTTL());
            Assert.Throws<InvalidOperationException>(() => new DataMessageStanza { Ttl = 86401 }.GetTTL());

            Assert.False(new DataMessageStanza { Ttl = 60, Sent = NowSeconds }.HasTTLExpired());
            // Sent 120 seconds ago with a 60-second TTL means the TTL has expired, while a Ttl of
            // 0 never expires even with an old Sent value.
            Assert.True(new DataMessageStanza { Ttl = 60, Sent = NowSeconds - 120 }.HasTTLExpired());
            Assert.False(new DataMessageStanza { Ttl = 0, Sent = 1 }.HasTTLExpired());
        }

        [Fact]
        public void TagRules()
        {
            // Every tag value must build a message whose type maps back to that same tag.
            foreach (MCSProtoTag tag in Enum.GetValues(typeof(MCSProtoTag)))
            {
                Assert.Equal(tag, MessageUtils.BuildProtobufFromTag(tag).GetMCSProtoTag());
            }

            // An undefined tag builds nothing, and a Setting has no tag of its own.
            Assert.Null(MessageUtils.BuildProtobufFromTag((MCSProtoTag)5));
            Assert.Null(new Setting().GetMCSProtoTag());
        }

        [Fact]
        public void StreamFieldsAndAcks()
        {
            var data = new DataMessageStanza { ImmediateAck = true };
            data.SetPersistentId("7");
            data.SetLastStreamIdReceived(3);
            Assert.Equal("7", data.GetPersistentId());
            Assert.Equal(3, data.GetLastStreamIdReceived());
            Assert.True(data.IsImmediateAckRequested());
            Assert.False(new DataMessageStanza().IsImmediateAckRequested());

            var close = new Close();
            close.SetPersistentId("7");
            // Close keeps no persistent id, so reading it back gives an empty string and a stream
            // id of 0.
            Assert.Equal(string.Empty, close.GetPersistentId());
            Assert.Equal(0, close.GetLastStreamIdReceived());

            IqStanza ack = MessageUtils.BuildStreamAck();
            Assert.Equal(IqStanza.Types.IqType.Set, ack.Type);
            Assert.Equal(13, ack.Extension.Id);
        }

        [Fact]
        public void UInt64WriteThenReadRoundTrip()
        {
            var bytes = new byte[4];
            // 258 is 0x0102, written big-endian into 2 bytes starting at offset 1, which leaves
            // bytes 0 and 3 untouched.
            ByteArray.WriteUInt64(bytes, 258, 1, 2);
            Assert.Equal(new byte[] { 0, 1, 2, 0 }, bytes);
            Assert.Equal(258UL, ByteArray.ReadUInt64(bytes, 1, 2));
        }

        [Fact]
        public void UrlSafeBase64RoundTrip()
        {
            byte[] bytes = { 0xfb, 0xff, 0xbf, 0x01 };
            string text = UrlSafeBase64Convertor.ToBase64Url(bytes);
            // The URL-safe form uses '-' and '_' in place of '+' and '/' and drops the '='
            // padding, and FromBase64 must still decode the unpadded text.
            Assert.Equal("-_-_AQ", text);
            Assert.Equal(bytes, UrlSafeBase64Convertor.FromBase64(text));
        }
    }
}
