/*
 * Connect opens the TCP socket and then runs the TLS handshake. The read and write methods use the
 * stream that Connect creates, so Connect must have finished before they are called.
 */
using Firebase.Cloud.Messaging.Url;
using System;
using System.Net.Security;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace Firebase.Cloud.Messaging.Engine
{
    /// <summary>
    /// TLS over TCP to the host and port of a <see cref="GUrl"/>. The server's certificate is
    /// checked as the platform checks any certificate.
    /// </summary>
    public class SslConnection : IDisposable
    {
        private readonly GUrl url;
        private TcpClient client;
        private SslStream stream;

        public SslConnection(GUrl url)
        {
            this.url = url;
        }

        public async Task Connect()
        {
            this.client = new TcpClient();
            await this.client.ConnectAsync(this.url.Host, this.url.Port);
            // Passing false means that disposing the SslStream also closes the underlying network
            // stream.
            this.stream = new SslStream(this.client.GetStream(), false);
            // The server certificate is checked against this host name.
            await this.stream.AuthenticateAsClientAsync(this.url.Host);
        }

        public Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken token)
        {
            return this.stream.WriteAsync(buffer, offset, count, token);
        }

        public Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken token)
        {
            return this.stream.ReadAsync(buffer, offset, count, token);
        }

        public void Write(byte[] buffer, int offset, int count)
        {
            this.stream.Write(buffer, offset, count);
        }

        /// <summary>
        /// True only after a completed handshake on a socket that last reported connected.
        /// Socket.Connected reflects the last operation, so a peer that dropped silently can still
        /// read as connected.
        /// </summary>
        public bool IsEndpointReachable()
        {
            return this.stream != null && this.stream.IsAuthenticated && this.client.Connected;
        }

        public void Dispose()
        {
            // Both fields may still be null when Connect was never called or failed early.
            this.stream?.Dispose();
            this.client?.Close();
        }
    }
}
