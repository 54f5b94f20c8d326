/*
 * Carries one protobuf message, held through its IMessage interface, to an event handler.
 */
using Google.Protobuf;
using System;

namespace Firebase.Cloud.Messaging.EventArguments
{
    public class ProtoMessageEventArgs : EventArgs
    {
        public ProtoMessageEventArgs(IMessage protobuf)
        {
            this.Protobuf = protobuf;
        }

        public IMessage Protobuf { get; }
    }
}
