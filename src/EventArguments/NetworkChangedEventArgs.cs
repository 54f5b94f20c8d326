/*
 * Carries whether the network became available or unavailable, for the tracker's change event.
 */
using System;

namespace Firebase.Cloud.Messaging.EventArguments
{
    public class NetworkChangedEventArgs : EventArgs
    {
        public NetworkChangedEventArgs(bool isAvailable)
        {
            this.IsAvailable = isAvailable;
        }

        public bool IsAvailable { get; }
    }
}
