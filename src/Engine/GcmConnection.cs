/*
 * Keeps a TLS connection to the MCS endpoint open and reopens it after failures. Connect and
 * SignalConnectionReset cancel the current token and call ConnectWithBackoff, which posts a loop
 * onto the sequenced runner. The loop builds an SslConnection and ConnectionHandler, logs in,
 * reads until the stream ends, then waits a back-off delay and tries again until the token is
 * cancelled or the object is disposed. A completed handshake raises Connected, and a failure after
 * that raises Disconnected. Network tracker events and handler-reported errors come back through
 * SignalConnectionReset, and outgoing messages are posted onto the same runner as the loop.
 */
using Firebase.Cloud.Messaging.Base;
using Firebase.Cloud.Messaging.EventArguments;
using Firebase.Cloud.Messaging.Network;
using Firebase.Cloud.Messaging.Url;
using Google.Protobuf;
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Firebase.Cloud.Messaging.Engine
{
    public class GcmConnection : IConnection
    {
        private readonly GUrl mcsServer;
        private readonly SequencedTaskRunner taskRunner;
        private readonly INetworkConnectionTracker networkConnectionTracker;
        private readonly IFirebaseLog log;
        private readonly IBackoffPolicy backoffPolicy;
        private readonly LoginRequestBuilder buildLoginRequest;
        private readonly ProtoSentCallback protoSend;
        private SslConnection connection;
        private ConnectionHandler connectionHandler;
        /// <summary>
        /// Replaced on every Connect and reset; cancelling the old source is what ends the loop
        /// that holds its token.
        /// </summary>
        private CancellationTokenSource cts;
        private bool disposed;
        /// <summary>
        /// The task Post returned for the last loop; the next ConnectWithBackoff awaits it before
        /// posting another.
        /// </summary>
        private Task connectTask;
        /// <summary>
        /// Passed to backoffPolicy.RetryDelay, so it decides how long the next wait lasts.
        /// </summary>
        private ulong retryAttempt;
        /// <summary>
        /// True from the first HandshakeCompleted until ConnectAsync fails, so Connected and
        /// Disconnected are raised at most once per connection.
        /// </summary>
        private bool connected;
        /// <summary>
        /// Set by the network tracker handler before it signals a reset; it decides which branch
        /// SignalConnectionReset takes.
        /// </summary>
        private bool waitingForNetworkOnline;
        /// <summary>
        /// True only while ConnectWithBackoff awaits the previous loop; Connect,
        /// SignalConnectionReset and OnMessageSent back off while it is set.
        /// </summary>
        private bool connecting;

        public GcmConnection(GUrl mcsServer, SequencedTaskRunner taskRunner, 
            INetworkConnectionTracker networkConnectionTracker, 
            IBackoffPolicy backoffPolicy, LoginRequestBuilder buildLoginRequest, 
            ProtoSentCallback protoSend, IFirebaseLog log)
        {
            ThrowIfNull(mcsServer);
            ThrowIfNull(taskRunner);
            ThrowIfNull(networkConnectionTracker);
            ThrowIfNull(buildLoginRequest);
            ThrowIfNull(backoffPolicy);
            ThrowIfNull(protoSend);
            ThrowIfNull(log);

            cts = new CancellationTokenSource();
            waitingForNetworkOnline = false;
            this.backoffPolicy = backoffPolicy;
            this.buildLoginRequest = buildLoginRequest;
            this.protoSend = protoSend;
            this.mcsServer = mcsServer;
            this.taskRunner = taskRunner;
            this.networkConnectionTracker = networkConnectionTracker;
            // Subscribed here, so network changes cause resets even before Connect is called;
            // Dispose removes the handler.
            this.networkConnectionTracker.NetworkAvailabilityChanged += 
                NetworkConnectionTrackerNetworkAvailabilityChanged;
            this.log = log;
        }

        public event EventHandler<ProtoMessageEventArgs> MessageReceived;
        public event EventHandler Connected;
        public event EventHandler Disconnected;
        
        public async void Connect()
        {
            ThrowIfDisposed();
            if (connecting)
            {
                log.Info("Connection in progress, ignoring reset.");
                return;
            }
            // Cancel before replacing, so the running loop sees its own token cancelled and stops,
            // while the new token belongs only to the new loop.
            cts.Cancel();
            cts = new CancellationTokenSource();
            await ConnectWithBackoff(cts.Token);
        }
        
        public void SendMessage(IMessage message)
        {
            ThrowIfDisposed();
            // Returns before anything is written; the send runs later on the task runner.
            OnMessageSent(message);
        }
        
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        
        public async void SignalConnectionReset(ConnectionResetReason reason)
        {
            ThrowIfDisposed();
            log.Info(string.Format("Connection reset request by {0}", reason));
            // Offline: the cancel makes the loop stop, and ConnectAsync's finally closes the
            // socket. Disconnected is raised here whether or not a handshake had completed, and no
            // new loop starts until the tracker reports the network as available.
            if (waitingForNetworkOnline)
            {
                // Not ready to reconnect.
                log.Info("Network is not available, ignoring reset.");
                cts.Cancel();
                cts = new CancellationTokenSource();
                OnDisconnected();
                return;
            }
            if (connecting)
            {
                log.Info("Connection in progress, ignoring reset.");
                return;
            }
            cts.Cancel();
            cts = new CancellationTokenSource();
            await ConnectWithBackoff(cts.Token);
        }
        
        public bool IsEndpointReachable()
        {
            ThrowIfDisposed();
            // False whenever no handler exists, which is the case between attempts and after
            // CloseConnection.
            return connectionHandler != null && connectionHandler.IsEndpointReachable();
        }
        
        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    // Cancel first so the loop stops retrying, then tear down the socket it may
                    // still be using.
                    cts.Cancel();
                    CloseConnection();
                    networkConnectionTracker.NetworkAvailabilityChanged -= 
                        NetworkConnectionTrackerNetworkAvailabilityChanged;
                }
                disposed = true;
            }
        }
        
        protected virtual void OnConnected()
        {
            Connected?.Invoke(this, EventArgs.Empty);
        }
        
        protected virtual void OnDisconnected()
        {
            Disconnected?.Invoke(this, EventArgs.Empty);
        }
        
        protected virtual void OnMessageReceived(ProtoMessageEventArgs e)
        {
            MessageReceived?.Invoke(this, e);
        }
        
        private void CloseConnection()
        {
            // Once connection and connectionHandler are both null, further calls do nothing.
            connection?.Dispose();
            connection = null;
            if (connectionHandler != null)
            {
                // Handlers are removed before Dispose, so the disposed handler cannot raise events
                // into this object.
                connectionHandler.HandshakeCompleted -= ConnectionHandlerHandshakeCompleted;
                connectionHandler.MessageBuilded -= ConnectionHandlerMessageBuilded;
                connectionHandler.Dispose();
            }
            connectionHandler = null;
        }

        private async Task Login(CancellationToken token)
        {
            // The delegate is called on every attempt, so each login gets a freshly built request.
            McsProto.LoginRequest loginRequest = buildLoginRequest();
            await connectionHandler.Login(loginRequest, token);
            // Post proto-set task, to make sure it gets run after the current task.
            taskRunner.Post(() => protoSend());
        }
        
        private void OnHandshakeCompleted()
        {
            ThrowIfDisposed();
            if (!connected)
            {
                connected = true;
                // After a completed handshake, the next failure waits RetryDelay(1) instead of a
                // delay that kept growing across earlier failures.
                retryAttempt = 1;
                OnConnected();
            }
        }

        private void ThrowIfDisposed()
        {
            if (disposed)
                throw new ObjectDisposedException(GetType().Name);
        }
        
        private async Task ConnectWithBackoff(CancellationToken token)
        {
            // The caller has already cancelled the previous token, so the old loop ends once its
            // current ConnectAsync or delay unwinds. The check that follows relies on
            // ConnectAsync's finally having cleared the handler.
            if (connectTask != null)
            {
                connecting = true;
                await connectTask;
                Check.IsTrue(!IsEndpointReachable());
                connecting = false;
            }
            connectTask = taskRunner.Post(async () =>
            {
                if (disposed)
                    return;
                // The attempt number starts at 1, goes back to 1 on each completed handshake, and
                // grows after a failed attempt whose delay ran to the end. ConnectAsync only ends
                // with an exception, so every reconnect waits for the back-off delay.
                retryAttempt = 1;
                while (!token.IsCancellationRequested && !disposed)
                {
                    try
                    {
                        // ConnectAsync never returns normally while the object is live, so control
                        // always reaches one of the catches below.
                        await ConnectAsync(token);
                    }
                    catch (OperationCanceledException)
                    {
                        log.Info("Connection was canceled");
                        break;
                    }
                    catch (Exception e)
                    {
                        log.Warn(string.Format("Connection failed with error: {0}", e.ToString()));
                        // Trace: the first failure waits RetryDelay(1) and the attempt becomes 2.
                        // A second failure waits RetryDelay(2), and so on, until a handshake sets
                        // it back to 1.
                        TimeSpan retryDelay = backoffPolicy.RetryDelay(retryAttempt);
                        try
                        {
                            // The delay takes the token, so a reset or Dispose ends the wait at
                            // once instead of after the full delay.
                            await Task.Delay(retryDelay, token);
                        }
                        catch (OperationCanceledException)
                        {
                            log.Info("Back-off delay was canceled");
                            break;
                        }
                        ++retryAttempt;
                    }
                }
            });
        }
        
        private async Task ConnectAsync(CancellationToken token)
        {
            try
            {
                connection = new SslConnection(mcsServer);
                // The handler is given SignalConnectionReset as its callback, so errors it detects
                // start a reconnect through the same path.
                connectionHandler = new ConnectionHandler(connection, taskRunner, SignalConnectionReset, log);
                connectionHandler.HandshakeCompleted += ConnectionHandlerHandshakeCompleted;
                connectionHandler.MessageBuilded += ConnectionHandlerMessageBuilded;
                await connection.Connect();
                await Login(token);
                await connectionHandler.ReceiveAsync(token);
                // ReceiveAsync returns when the server closes the stream, which counts as a failure.
                token.ThrowIfCancellationRequested();
                throw new IOException("The server closed the connection.");
            }
            catch (Exception)
            {
                // Once disposed, the exception is swallowed and the method returns normally; the
                // loop's !disposed check then ends the retries.
                if (!disposed)
                {
                    // Disconnected is raised only if Connected was raised for this connection.
                    if (connected)
                    {
                        connected = false;
                        OnDisconnected();
                    }
                    throw;
                }
            }
            finally
            {
                // Runs on every exit, so each attempt starts with a new socket and handler.
                CloseConnection();
            }
        }
        
        /// <summary>
        /// Both branches set waitingForNetworkOnline before signalling. Offline, the reset only
        /// cancels the loop; online, it starts a new loop.
        /// </summary>
        private void NetworkConnectionTrackerNetworkAvailabilityChanged(object sender, NetworkChangedEventArgs e)
        {
            if (e.IsAvailable)
            {
                // We are online now.
                log.Info("Connection type changed to available, reconnecting.");
                waitingForNetworkOnline = false;
                SignalConnectionReset(ConnectionResetReason.NETWORK_CHANGE);
            }
            else
            {
                // We just went offline. Kill the connection and delay trying until we are online again.
                log.Info("Network lost, resetting connection.");
                waitingForNetworkOnline = true;
                SignalConnectionReset(ConnectionResetReason.NETWORK_CHANGE);
            }
        }

        private void ConnectionHandlerMessageBuilded(object sender, ProtoMessageEventArgs e)
        {
            OnMessageReceived(e);
        }

        private void ConnectionHandlerHandshakeCompleted(object sender, EventArgs e)
        {
            OnHandshakeCompleted();
        }
        
        private void ThrowIfNull(object parameter)
        {
            if (parameter == null)
            {
                throw new ArgumentNullException("parameter");
            }
        }
        
        private void OnMessageSent(IMessage message)
        {
            taskRunner.Post(() =>
            {
                // While there is no socket or a reconnect is waiting, the message is dropped, not
                // kept for later.
                if (connection == null || connecting)
                    return;
                try
                {
                    connectionHandler.SendMessage(message);
                    // protoSend runs after every message that was handed to the handler without an
                    // exception.
                    protoSend();
                }
                catch
                {
                    // Also triggered if there is no connection
                    SignalConnectionReset(ConnectionResetReason.SOCKET_FAILURE);
                }
            });
        }
    }
}
