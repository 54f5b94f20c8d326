/*
 * Exposes one event, raised with NetworkChangedEventArgs, for changes in network availability.
 */
using Firebase.Cloud.Messaging.EventArguments;
using System;

namespace Firebase.Cloud.Messaging.Network
{
    public interface INetworkConnectionTracker
    {
        event EventHandler<NetworkChangedEventArgs> NetworkAvailabilityChanged;
    }
}
