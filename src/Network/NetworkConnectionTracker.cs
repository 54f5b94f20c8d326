/*
 * Turns operating-system network availability changes into this class's own
 * NetworkAvailabilityChanged event. Each change is handed to the SequencedTaskRunner's Post, and
 * the posted work raises the event. The constructor subscribes to the static NetworkChange event
 * and Dispose unsubscribes; until then the static event keeps the tracker referenced.
 */
using Firebase.Cloud.Messaging.Base;
using Firebase.Cloud.Messaging.EventArguments;
using System;
using System.Net.NetworkInformation;

namespace Firebase.Cloud.Messaging.Network
{
    public class NetworkConnectionTracker : INetworkConnectionTracker, IDisposable
    {
        private readonly SequencedTaskRunner taskRunner;
        private bool disposed;


        public NetworkConnectionTracker(SequencedTaskRunner taskRunner)
        {
            this.taskRunner = taskRunner;
            NetworkChange.NetworkAvailabilityChanged += this.NetworkChange_NetworkAvailabilityChanged;
        }

        public event EventHandler<NetworkChangedEventArgs> NetworkAvailabilityChanged;

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only the managed path unsubscribes. The flag is set either way, so repeated Dispose
        /// calls do nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!this.disposed)
            {
                if (disposing)
                    NetworkChange.NetworkAvailabilityChanged -= this.NetworkChange_NetworkAvailabilityChanged;
                this.disposed = true;
            }

        }

        /// <summary>
        /// With no subscribers the null-conditional invoke does nothing.
        /// </summary>
        protected virtual void OnNetworkAvailabilityChanged(NetworkChangedEventArgs e) => this.NetworkAvailabilityChanged?.Invoke(this, e);

        private void NetworkChange_NetworkAvailabilityChanged(object sender, NetworkAvailabilityEventArgs e)
        {
            this.taskRunner.Post(() =>
            {
                // The disposed check runs inside the posted work, so a change that was queued just
                // before Dispose is dropped instead of reaching subscribers.
                if (!this.disposed)
                    this.OnNetworkAvailabilityChanged(new NetworkChangedEventArgs(e.IsAvailable));
            });
        }
    }
}
