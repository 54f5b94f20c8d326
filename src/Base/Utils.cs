using System;
using System.Linq;
using Google.Protobuf;
using McsProto;
using Extension = McsProto.Extension;
using Firebase.Cloud.Messaging.Engine;

namespace Firebase.Cloud.Messaging.Base
{
    /// <summary>
    /// Provides a place for common helper/extension methods.
    /// </summary>
    public static class Utils
    {
        /// <summary>
        /// Upper bound for a data message TTL in seconds (24 hours). It is also the TTL assumed
        /// when a data message carries none.
        /// </summary>
        const long kMaxTTLSeconds = 86400;

        /// <summary>
        /// Get the <see cref="MCSProtoTag"/> for this message.
        /// </summary>
        /// <param name="message">The message to get the tag for.</param>
        /// <returns>The tag, or <c>null</c> if there is none.</returns>
        public static MCSProtoTag? GetMCSProtoTag(this IMessage message)
        {
            // Only the eight MCS message types have a wire tag. Any other message maps to null, so
            // callers that use .Value on the result will throw for it.
            switch (message)
            {
                case HeartbeatPing ping: return MCSProtoTag.HeartbeatPingTag;
                case HeartbeatAck ack: return MCSProtoTag.HeartbeatAckTag;
                case LoginRequest loginRequest: return MCSProtoTag.LoginRequestTag;
                case LoginResponse loginResponse: return MCSProtoTag.LoginResponseTag;
                case Close close: return MCSProtoTag.CloseTag;
                case IqStanza iqStanza: return MCSProtoTag.IqStanzaTag;
                case DataMessageStanza dataMessageStanza: return MCSProtoTag.DataMessageStanzaTag;
                case StreamErrorStanza streamErrorStanza: return MCSProtoTag.StreamErrorStanzaTag;
                default: return null;
            }
        }

        /// <summary>
        /// Build the <see cref="IMessage"/> corresponding to the specified tag.
        /// </summary>
        /// <param name="tag">The tag to use.</param>
        /// <returns>The new message, or <c>null</c> if the tag is not known.</returns>
        public static IMessage BuildProtobufFromTag(MCSProtoTag tag)
        {
            // This is the inverse of GetMCSProtoTag. An unknown tag byte from the wire yields
            // null, which the receive path turns into an exception.
            switch (tag)
            {
                case MCSProtoTag.HeartbeatPingTag: return new HeartbeatPing();
                case MCSProtoTag.HeartbeatAckTag: return new HeartbeatAck();
                case MCSProtoTag.LoginRequestTag: return new LoginRequest();
                case MCSProtoTag.LoginResponseTag: return new LoginResponse();
                case MCSProtoTag.CloseTag: return new Close();
                case MCSProtoTag.IqStanzaTag: return new IqStanza();
                case MCSProtoTag.DataMessageStanzaTag: return new DataMessageStanza();
                case MCSProtoTag.StreamErrorStanzaTag: return new StreamErrorStanza();
            }

            return null;
        }

        /// <summary>
        /// Get the persistent ID associated with the message.
        /// </summary>
        /// <param name="protobuf">The message to get the ID for.</param>
        /// <returns>The ID, or <see cref="string.Empty"/> if it does not have one.</returns>
        public static string GetPersistentId(this IMessage protobuf)
        {
            // Only IQ and data stanzas carry a persistent ID. Every other message reports an empty
            // string rather than null.
            switch (protobuf)
            {
                case IqStanza iqStanza:
                    return iqStanza.PersistentId;
                case DataMessageStanza dataMessageStanza:
                    return dataMessageStanza.PersistentId;
            }

            return string.Empty;
        }

        /// <summary>
        /// Get the last stream ID received as specified by the message.
        /// </summary>
        /// <param name="protobuf">The message to get the stream ID from.</param>
        /// <returns>The stream ID, or <c>0</c> if not present.</returns>
        public static int GetLastStreamIdReceived(this IMessage protobuf)
        {
            // These five types carry a last-stream-id field. For other messages 0 is returned,
            // which cannot be told apart from a real 0.
            switch (protobuf)
            {
                case IqStanza iqStanza:
                    return iqStanza.LastStreamIdReceived;
                case DataMessageStanza dataMessageStanza:
                    return dataMessageStanza.LastStreamIdReceived;
                case HeartbeatPing heartbeatPing:
                    return heartbeatPing.LastStreamIdReceived;
                case HeartbeatAck heartbeatAck:
                    return heartbeatAck.LastStreamIdReceived;
                case LoginResponse loginResponse:
                    return loginResponse.LastStreamIdReceived;
            }

            return 0;
        }

        /// <summary>
        /// Set the persistent ID for the message.
        /// </summary>
        /// <param name="protobuf">The message to set the ID for.</param>
        /// <param name="persistentId">The ID to set.</param>
        public static void SetPersistentId(this IMessage protobuf, string persistentId)
        {
            // For any type other than IQ and data stanzas this method does nothing, so the ID is
            // silently dropped.
            switch (protobuf)
            {
                case IqStanza iqStanza:
                    iqStanza.PersistentId = persistentId;
                    break;

                case DataMessageStanza dataMessageStanza:
                    dataMessageStanza.PersistentId = persistentId;
                    break;
            }
        }

        /// <summary>
        /// Set the stream ID received for the message.
        /// </summary>
        /// <param name="protobuf">The message to set the ID for.</param>
        /// <param name="val">The stream ID to set.</param>
        public static void SetLastStreamIdReceived(this IMessage protobuf, int val)
        {
            // This covers the same five types that GetLastStreamIdReceived reads. Any other
            // message is left unchanged.
            switch (protobuf)
            {
                case IqStanza iqStanza:
                    iqStanza.LastStreamIdReceived = val;
                    break;
                case HeartbeatPing heartbeatPing:
                    heartbeatPing.LastStreamIdReceived = val;
                    break;
                case HeartbeatAck heartbeatAck:
                    heartbeatAck.LastStreamIdReceived = val;
                    break;
                case DataMessageStanza dataMessageStanza:
                    dataMessageStanza.LastStreamIdReceived = val;
                    break;
                case LoginResponse loginResponse:
                    loginResponse.LastStreamIdReceived = val;
                    break;
            }
        }

        /// <summary>
        /// Get the TTL for the message.
        /// </summary>
        /// <param name="protobuf">The message to get the TTL for.</param>
        /// <returns>The TTL in seconds, or <c>0</c> if the message is not a data message.</returns>
        public static long GetTTL(this IMessage protobuf)
        {
            // Only data messages have a lifetime. Everything else reports 0, which HasTTLExpired
            // treats as never expiring.
            if (protobuf is DataMessageStanza dataMessageStanza)
            {
                // A missing TTL means the maximum lifetime, not zero. A message sent without a TTL
                // is therefore kept for 86400 seconds.
                if (!dataMessageStanza.HasTtl)
                {
                    return kMaxTTLSeconds;
                }

                // A TTL above 24 hours is rejected here rather than clamped.
                Check.LessOrEqual(dataMessageStanza.Ttl, kMaxTTLSeconds);
                return dataMessageStanza.Ttl;
            }

            return 0;
        }

        /// <summary>
        /// Check whether the TTL of a message has expired.
        /// </summary>
        /// <param name="protobuf">The message to check.</param>
        public static bool HasTTLExpired(this IMessage protobuf)
        {
            if (protobuf is DataMessageStanza dataMessageStanza)
            {
                var ttl = dataMessageStanza.GetTTL();
                // Sent is in whole seconds since the Unix epoch.
                var sent = (long)dataMessageStanza.Sent;
                // A TTL of 0 skips the expiry check entirely, so the message never expires.
                if (ttl > 0)
                {
                    // Worked example: sent = 1000 and ttl = 60 expire once the Unix time exceeds
                    // 1060 seconds.
                    return DateTimeOffset.UtcNow.ToUnixTimeSeconds() > (sent + ttl);
                }
            }

            return false;
        }

        /// <summary>
        /// Check whether an immediate ACK was requested for a message.
        /// </summary>
        /// <param name="protobuf">The message to check.</param>
        public static bool IsImmediateAckRequested(this IMessage protobuf) =>
            protobuf is DataMessageStanza dataMessageStanza && dataMessageStanza.HasImmediateAck && dataMessageStanza.ImmediateAck;

        /// <summary>
        /// Create a stream ack message.
        /// </summary>
        /// <returns>The ack message.</returns>
        /// <remarks>
        /// MCS/GCM have seen cases where a stream_id didn't actually get ACKed even after we sent an ACK for it,
        /// and the fallback behavior for that is to log bugs (which is not good).
        /// Better behavior is to send an explicit ACK for the stream.
        /// </remarks>
        public static IqStanza BuildStreamAck() => new IqStanza()
        {
            Type = IqStanza.Types.IqType.Set,
            Id = string.Empty,
            Extension = new Extension()
            {
                Id = (int)ServerExtensionTags.STREAM_ACK,
                Data = ByteString.Empty,
            },
        };
    }
}
