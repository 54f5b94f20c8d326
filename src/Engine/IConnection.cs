using Firebase.Cloud.Messaging.EventArguments;
using Google.Protobuf;
using System;

namespace Firebase.Cloud.Messaging.Engine
{
    /// <summary>
    /// The connection that <see cref="MCSClient"/> sends and receives MCS messages through.
    /// </summary>
    public interface IConnection
    {
        event EventHandler<ProtoMessageEventArgs> MessageReceived;

        void Connect();

        void SendMessage(IMessage message);

        void SignalConnectionReset(ConnectionResetReason reason);

        bool IsEndpointReachable();
    }
}
