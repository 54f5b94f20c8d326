using System;
using System.Collections.Generic;

namespace Firebase.Cloud.Messaging.Engine
{
    /// <summary>
    /// Keeps the ids of incoming messages not yet confirmed and the outgoing messages not yet
    /// acknowledged. Each call reports through its callback whether it succeeded.
    /// </summary>
    public interface IGCMStore
    {
        void AddIncomingMessage(string persistentId, Action<bool> callback);

        void RemoveIncomingMessages(List<string> persistentIds, Action<bool> callback);

        /// <returns><c>false</c> if the store refuses the message.</returns>
        bool AddOutgoingMessage(string persistentId, MCSMessage message, Action<bool> callback);

        void OverwriteOutgoingMessage(string persistentId, MCSMessage message, Action<bool> callback);

        void RemoveOutgoingMessage(string persistentId, Action<bool> callback);

        void RemoveOutgoingMessages(List<string> persistentIds, Action<bool> callback);
    }
}
