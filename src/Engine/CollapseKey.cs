using System;
using System.Collections.Generic;

namespace Firebase.Cloud.Messaging.Engine
{
    using McsProto;

    /// <summary>
    /// Represents a collapse/update key for a message.
    /// </summary>
    public class CollapseKey
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="CollapseKey"/> class.
        /// </summary>
        /// <param name="message">A message to create the collapse key for.</param>
        public CollapseKey(DataMessageStanza message)
        {
            // Category is stored as AppId. The key identifies one device user, app and token
            // triple.
            this.Token = message.Token;
            this.AppId = message.Category;
            this.DeviceUserId = message.DeviceUserId;
        }

        /// <summary>
        /// Gets Instance ID Token.
        /// </summary>
        public string Token { get; }

        /// <summary>
        /// Gets sender ID for the message.
        /// </summary>
        public string AppId { get; }

        /// <summary>
        /// Gets user ID for the device.
        /// </summary>
        public long DeviceUserId { get; }

        /// <summary>
        /// Check whether the collapse key is valid.
        /// </summary>
        /// <returns><c>true</c> if the collapse key is valid; otherwise, <c>false</c>.</returns>
        public bool IsValid()
        {
            // DeviceUserId is not checked, so a zero user ID can still form a valid key.
            return (!string.IsNullOrEmpty(this.Token) && !string.IsNullOrEmpty(this.AppId));
        }
    }

    /// <summary>
    /// Compares CollapseKeys based on their message's device_user_id, app_id,
    /// and token string, in that order.
    /// </summary>
    public class CollapseKeyComparer : IComparer<CollapseKey>
    {
        /// <summary>
        /// Compares two <see cref="CollapseKey"/>s.
        /// </summary>
        /// <param name="x">The first key to compare.</param>
        /// <param name="y">The second key to compare.</param>
        /// <returns>See <see cref="IComparer{CollapseKey}.Compare(CollapseKey, CollapseKey)"/>.</returns>
        public int Compare(CollapseKey x, CollapseKey y)
        {
            // The order is user ID, then app ID, then token. A null AppId or Token on x throws
            // here, so only valid keys should be compared.
            if (x.DeviceUserId != y.DeviceUserId)
            {
                return x.DeviceUserId.CompareTo(y.DeviceUserId);
            }

            if (x.AppId != y.AppId)
            {
                return x.AppId.CompareTo(y.AppId);
            }

            return x.Token.CompareTo(y.Token);
        }
    }
}
