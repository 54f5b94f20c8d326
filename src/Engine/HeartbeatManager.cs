/*
 * Schedules heartbeats with a one-shot timer and treats a missing ack as a dead connection. Start
 * stores the callbacks, chooses the interval and arms the timer. Each firing posts
 * OnHeartbeatTriggered onto the task runner, which either sends a heartbeat and re-arms for the
 * ack wait, or, if the last heartbeat is still unacked, stops and calls the reconnect callback.
 * OnHeartbeatAcked re-arms for the regular interval. Power-mode events also pass through the
 * runner, and a resume after more than ten seconds of suspension runs a heartbeat check at once.
 */
using Firebase.Cloud.Messaging.Base;
using Google.Protobuf;
using System;
using System.Timers;
using Microsoft.Win32;

namespace Firebase.Cloud.Messaging.Engine
{
    public class HeartbeatManager
    {
        // Default interval for sending heartbeat if no server info is found.
        private const int CellHeartbeatDefaultMs = 1680000;
        // Default interval for sending heartbeat if no server info is found.
        private const int WifiHeartbeatDefaultMs = 900000;
        // 60 seconds interval to wait for an ack from MCS.
        private const int HeartbeatAckDefaultMs = 60000;
        // The client cannot request a heartbeat interval within 30 seconds.
        private const int MinClientHeartbeatIntervalMs = 30000;
        // Hibernation/Sleep notification is not sent. The client needs to compare time.
        private const int MinSuspendTimeMs = 10000;

        private readonly SequencedTaskRunner taskRunner;
        private readonly IFirebaseLog log;
        
        // Interval requested by the client. The only acceptable values are: 0 or
        // any values between MinClientHeartbeatIntervalMs and
        // WifiHeartbeatDefaultMs.
        private int clientIntervalMs;
        private SendHeartbeat sendHeartbeatCallback;
        private ReconnectCallback triggerReconnectCallback;
        // Time when it's about to go in suspension mode.
        private DateTime suspendTime;
        
        /// <summary>
        /// True from sending a heartbeat until the ack or Stop. While it is set, the timer waits
        /// HeartbeatAckDefaultMs instead of the interval.
        /// </summary>
        private bool waitingForAck;
        // The heartbeat to be used. This is either the heartbeat recommended by
        // the server, or a default heartbeat determined by the type of network
        // connection.
        private int heartbeatIntervalMs;
        /// <summary>
        /// Zero until UpdateHeartbeatConfig accepts a positive value; from then on it takes
        /// precedence over both the client interval and the default.
        /// </summary>
        private int serverIntervalMs;
        // The next time heartbeat is supposed to trigger.
        private DateTime heartbeatExpectedTime;
        // The actual timer performing the heartbeat.
        private Timer heartbeatTimer;

        /// <summary>
        /// Checked inside posted tasks, so a timer firing queued before Stop does nothing once it
        /// runs.
        /// </summary>
        private bool started;
        private bool disposed;

        public HeartbeatManager(SequencedTaskRunner taskRunner, IFirebaseLog log)
        {
            this.taskRunner = taskRunner;
            this.log = log;
            heartbeatTimer = new Timer();
            heartbeatTimer.Elapsed += HeartbeatTimerElapsed;
            // The timer fires once per RestartTimer; nothing repeats unless RestartTimer is called
            // again.
            heartbeatTimer.AutoReset = false;
        }

        public void Start(SendHeartbeat sendHeartbeatCallback, ReconnectCallback triggerReconnectCallback)
        {
            ThrowIfDisposed();
            if (sendHeartbeatCallback == null)
            {
                throw new ArgumentNullException("sendHeartbeatCallback");
            }
            if (triggerReconnectCallback == null)
            {
                throw new ArgumentNullException("triggerReconnectCallback");
            }
            this.sendHeartbeatCallback = sendHeartbeatCallback;
            this.triggerReconnectCallback = triggerReconnectCallback;
            // The interval is chosen before the timer is armed, because RestartTimer reads
            // heartbeatIntervalMs.
            UpdateHeartbeatInterval();
            waitingForAck = false;
            RestartTimer();

            SystemEvents.PowerModeChanged += SystemEvents_PowerModeChanged;

            started = true;
        }

        public void Stop() 
        {
            ThrowIfDisposed();
            heartbeatExpectedTime = DateTime.UtcNow;
            // Zeroing the interval lets the next Start choose again from the server, client or
            // default values rather than keep the old one.
            heartbeatIntervalMs = 0;
            heartbeatTimer.Stop();
            waitingForAck = false;
            SystemEvents.PowerModeChanged -= SystemEvents_PowerModeChanged;
            started = false;
        }
        
        public void UpdateHeartbeatConfig(McsProto.HeartbeatConfig config)
        {
            // An uninitialized config, a missing interval, or a value of zero or less leaves the
            // settings unchanged.
            if (!config.IsInitialized() || !config.HasIntervalMs || config.IntervalMs <= 0)
            {
                return;
            }
            log.Info(string.Format("Updating server heartbeat interval to {0}", config.IntervalMs));
            serverIntervalMs = config.IntervalMs;
            // The timer is not re-armed, so a new interval applies from the next RestartTimer.
            UpdateHeartbeatInterval();
        }
        
        public void SetClientHeartbeatIntervalMs(int intervalMs)
        {
            ThrowIfDisposed();
            // Examples: 0 clears the client interval; 10000 is below 30000 and is ignored; 1000000
            // exceeds the 900000 maximum and is ignored; repeating the current value does nothing.
            if ((intervalMs != 0 && !IsValidClientHeartbeatInterval(intervalMs)) ||
                intervalMs == clientIntervalMs)
            {
                return;
            }
            clientIntervalMs = intervalMs;
            // Only a shorter interval forces a reconnect. For example, with 900000 in use, setting
            // 60000 stops the timer, which zeroes the interval, and asks for a reconnect; the next
            // Start then picks 60000 if no server value exists. A longer value is only stored.
            if (clientIntervalMs > 0 && clientIntervalMs < heartbeatIntervalMs)
            {
                ResetConnection(ConnectionResetReason.NEW_HEARTBEAT_INTERVAL);
            }
        }
        
        public bool HasClientHeartbeatInterval()
        {
            return clientIntervalMs != 0;
        }
        
        public int GetClientHeartbeatIntervalMs()
        {
            return clientIntervalMs;
        }
        
        public void OnHeartbeatAcked()
        {
            // An ack that arrives after Stop is ignored, so it cannot re-arm a stopped timer.
            if (!started)
            {
                return;
            }
            waitingForAck = false;
            RestartTimer();
        }
        
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        
        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    // Stop removes the power-mode handler before the timer is disposed.
                    Stop();
                    heartbeatTimer.Dispose();
                }
                disposed = true;
            }
        }
        
        private int GetDefaultHeartbeatInterval()
        {
            int defaultInterval = CellHeartbeatDefaultMs;
            // The second assignment overwrites the first, so this always returns 900000.
            defaultInterval = WifiHeartbeatDefaultMs;
            return defaultInterval;
        }
        
        private void OnHeartbeatTriggered()
        {
            if (!started)
            {
                return;     // Heartbeat was interrupted.
            }
            // Two firings without an ack between them mean the heartbeat failed. For example, with
            // a 900000 ms interval, the heartbeat goes out and the timer is re-armed for 60000 ms;
            // if that timer fires first, the connection is reset.
            if (waitingForAck)
            {
                // No response from the last heartbeat. MCS likely down, try to reconnect.
                log.Info("Lost connection to MCS, reconnecting.");
                ResetConnection(ConnectionResetReason.HEARTBEAT_FAILURE);
            }
            else
            {
                // No response for the heartbeat. Should receive an ack soon.
                waitingForAck = true;
                RestartTimer();
                // Then, send the heartbeat.
                sendHeartbeatCallback();
            }
        }
        
        private void RestartTimer()
        {
            int timeToWait = heartbeatIntervalMs;
            if (waitingForAck)
            {
                // Do not wait for regular heartbeat but for ack.
                timeToWait = HeartbeatAckDefaultMs;
                log.Info(string.Format("Resetting timer for ack within {0}  ms.", timeToWait));
            }
            else
            {
                log.Info(string.Format("Sending next heartbeat in {0} ms.", timeToWait));
            }
            heartbeatExpectedTime = DateTime.UtcNow + TimeSpan.FromMilliseconds(timeToWait);
            // Stop before changing Interval so a countdown already running starts again from the
            // full time.
            heartbeatTimer.Stop();
            heartbeatTimer.Interval = timeToWait;
            heartbeatTimer.Start();
        }
        
        private void HeartbeatTimerElapsed(object sender, ElapsedEventArgs e)
        {
            // Elapsed runs on a thread-pool thread, so the work is posted onto the runner to keep
            // it in order with the other state changes.
            taskRunner.Post(() => OnHeartbeatTriggered());
        }

        private void ResetConnection(ConnectionResetReason reason)
        {
            // Stopping first keeps the old timer from firing again while the reconnect runs.
            Stop();
            triggerReconnectCallback(reason);
        }
        
        private bool IsValidClientHeartbeatInterval(int interval)
        {
            int maxInterval = GetDefaultHeartbeatInterval();
            // Valid values run from 30000 up to and including the default interval, 900000.
            return (MinClientHeartbeatIntervalMs <= interval && 
                    !(interval > maxInterval));
        }

        private void ThrowIfDisposed()
        {
            if (disposed)
                throw new ObjectDisposedException(GetType().Name);
        }

        private void SystemEvents_PowerModeChanged(object sender, PowerModeChangedEventArgs e)
        {
            switch (e.Mode)
            {
                case PowerModes.Resume:
                    OnResume();
                    break;
                case PowerModes.Suspend:
                    OnSuspend();
                    break;
            }
        }

        /// <summary>
        /// The timestamp is taken when the event arrives, not when the posted task runs, so a slow
        /// queue does not shorten the measured suspension.
        /// </summary>
        private void OnSuspend()
        {
            DateTime suspendedAt = DateTime.UtcNow;
            taskRunner.Post(() =>
            {
                if (!started)
                {
                    return;     // Heartbeat was interrupted.
                }
                suspendTime = suspendedAt;
            });
        }

        private void OnResume()
        {
            DateTime resumedAt = DateTime.UtcNow;
            taskRunner.Post(() =>
            {
                // Example: a resume 15 seconds after the recorded suspend exceeds 10000 ms, so a
                // heartbeat check runs at once. If no suspend was ever recorded, suspendTime is
                // DateTime.MinValue and the check also runs.
                if (started && (resumedAt - suspendTime) > TimeSpan.FromMilliseconds(MinSuspendTimeMs) &&
                    sendHeartbeatCallback != null)
                {
                    OnHeartbeatTriggered();
                }
            });
        }

        /// <summary>
        /// Precedence is server interval, then the client interval, then the default. Example: with
        /// no server value, a client value of 60000 and a current interval of 0, the result is
        /// 60000. With a current interval of 30000, the same client value leaves 30000 in place.
        /// </summary>
        private void UpdateHeartbeatInterval()
        {
            if (serverIntervalMs != 0)
            {
                heartbeatIntervalMs = serverIntervalMs;
            }
            else if (HasClientHeartbeatInterval() &&
                     (clientIntervalMs < heartbeatIntervalMs || heartbeatIntervalMs == 0))
            {
                heartbeatIntervalMs = clientIntervalMs;
            }
            else if (heartbeatIntervalMs == 0)
            {
                heartbeatIntervalMs = GetDefaultHeartbeatInterval();
            }
            Check.Greater(heartbeatIntervalMs, 0);
        }
    }
}
