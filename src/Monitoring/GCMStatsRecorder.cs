/*
 * Base recorder for checkin, connection, registration, unregistration and message events. Every
 * method is virtual and empty, so an instance of this class records nothing. A subclass overrides
 * only the events it wants to track, and callers can invoke any method without first checking
 * whether a real recorder is present.
 */
using Firebase.Cloud.Messaging.Engine;
using System.Linq;

namespace Firebase.Cloud.Messaging.Monitoring
{
    public class GCMStatsRecorder
    {
        /// <summary>
        /// Each method returns at once unless a subclass overrides it, so a call costs only a
        /// virtual dispatch.
        /// </summary>
        public virtual void OnActivityRecorded()
        {
        }

        public virtual void RecordCheckinInitiated(ulong android_id)
        {
        }

        /// <summary>
        /// Here the delay arrives as whole milliseconds in a long, whereas the connection backoff
        /// method takes a double and the registration retry methods take a long.
        /// </summary>
        public virtual void RecordCheckinDelayedDueToBackoff(long delay_msec)
        {
        }

        public virtual void RecordCheckinSuccess()
        {
        }

        public virtual void RecordCheckinFailure(string status, bool will_retry)
        {
        }


        public virtual void RecordConnectionInitiated(string host)
        {
        }

        public virtual void RecordConnectionDelayedDueToBackoff(double delay_msec)
        {
        }

        public virtual void RecordConnectionSuccess()
        {
        }

        /// <summary>
        /// The network error arrives as a plain int, so an override has to interpret the code
        /// itself.
        /// </summary>
        public virtual void RecordConnectionFailure(int network_error)
        {
        }

        public virtual void RecordConnectionResetSignaled(ConnectionResetReason reason)
        {
        }


        public virtual void RecordRegistrationSent(string app_id, string source)
        {
        }

        /// <summary>
        /// The Status parameters of this method and the unregistration response method are nested
        /// types of RegistrationRequest and UnregistrationRequest in the Engine namespace, so
        /// overrides depend on those types.
        /// </summary>
        public virtual void RecordRegistrationResponse(string app_id, string source, RegistrationRequest.Status status)
        {
        }

        public virtual void RecordRegistrationRetryDelayed(string app_id, string source, long delay_msec, int retries_left)
        {
        }


        public virtual void RecordUnregistrationSent(string app_id, string source)
        {
        }

        public virtual void RecordUnregistrationResponse(string app_id, string source, UnregistrationRequest.Status status)
        {
        }

        public virtual void RecordUnregistrationRetryDelayed(string app_id, string source, long delay_msec, int retries_left)
        {
        }


        public virtual void RecordDataMessageReceived(string app_id, string from, int message_byte_size, ReceivedMessageType message_type)
        {
        }

        public virtual void RecordDataSentToWire(string app_id, string receiver_id, string message_id, int queued)
        {
        }

        /// <summary>
        /// Carries the send status with the message size and ttl as ints, which lets an override
        /// log all three without any lookup.
        /// </summary>
        public virtual void RecordNotifySendStatus(string app_id, string receiver_id, string message_id, MessageSendStatus status, int byte_size, int ttl)
        {
        }

        public virtual void RecordIncomingSendError(string app_id, string receiver_id, string message_id)
        {
        }
    }
}
