/*
 * Checks that ConnectionHandler rebuilds MCS messages from a TLS stream however the bytes are cut
 * into reads. The test connects an SslConnection to a loopback listener and completes the TLS
 * handshake on the server side. It then writes tag-and-length framed messages in chunks and
 * collects what the handler raises through MessageBuilded. The unknown tag at the end makes the
 * receive loop fail, which is also how the test ends it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Firebase.Cloud.Messaging.Base;
using Firebase.Cloud.Messaging.Engine;
using Firebase.Cloud.Messaging.Stubs;
using Firebase.Cloud.Messaging.Url;
using Google.Protobuf;
using McsProto;
using Xunit;

namespace Firebase.Cloud.Messaging.Tests
{
    public class ConnectionHandlerTests
    {
        [Fact]
        public async Task ReadsMessagesHoweverTheWireSplitsThem()
        {
            // Port 0 lets the system pick a free port, which the next line reads back from
            // LocalEndpoint.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var connection = new SslConnection(new GUrl("localhost", ((IPEndPoint)listener.LocalEndpoint).Port));
            // Connect is started but not awaited because the TLS handshake needs the server to
            // accept and authenticate at the same time.
            Task connecting = connection.Connect();
            var peer = new SslStream((await listener.AcceptTcpClientAsync()).GetStream());
            await peer.AuthenticateAsServerAsync(StandInServer.LoadCertificate());
            await connecting;

            var received = new List<IMessage>();
            var handler = new ConnectionHandler(connection, new SequencedTaskRunner(), reason => { }, new DebugLogger());
            handler.MessageBuilded += (sender, e) => received.Add(e.Protobuf);
            Task receiving = handler.ReceiveAsync(CancellationToken.None);

            var big = new DataMessageStanza { From = "sender", Category = "app", RawData = ByteString.CopyFrom(new byte[300]) };
            // With a 300-byte payload the body is over 127 bytes, so its size varint takes two
            // bytes. Taking the first two bytes of the frame below therefore cuts that varint in
            // half.
            byte[] bigBytes = Frame(MCSProtoTag.DataMessageStanzaTag, big);
            var chunks = new List<byte[]>
            {
                // Several messages in one read, the first after the version byte.
                new byte[] { 41 }.Concat(Frame(MCSProtoTag.LoginResponseTag, new LoginResponse { Id = "login" }))
                    .Concat(Frame(MCSProtoTag.HeartbeatPingTag, new HeartbeatPing())).ToArray(),
                // One message split across reads, then a size varint split across reads.
                bigBytes.Take(100).ToArray(),
                bigBytes.Skip(100).ToArray(),
                bigBytes.Take(2).ToArray(),
                bigBytes.Skip(2).ToArray(),
                // An unknown tag.
                new byte[] { 5, 0 },
            };
            foreach (byte[] chunk in chunks)
            {
                await peer.WriteAsync(chunk, 0, chunk.Length);
                await peer.FlushAsync();
                // The pause lets the handler consume each chunk before the next one arrives, so
                // the splits reach it as separate reads.
                await Task.Delay(200);
            }

            await Assert.ThrowsAsync<InvalidOperationException>(() => receiving);
            Assert.Equal(new[] { "LoginResponse", "HeartbeatPing", "DataMessageStanza", "DataMessageStanza" }, received.Select(m => m.Descriptor.Name).ToArray());
            Assert.Equal(big, received[2]);
            Assert.Equal(big, received[3]);
            // Failing on an unknown tag does not mark the endpoint unreachable.
            Assert.True(handler.IsEndpointReachable());
            listener.Stop();
        }

        /// <summary>
        /// Frames a message the way the handler reads it: one tag byte, then the varint size and
        /// body written by WriteDelimitedTo.
        /// </summary>
        static byte[] Frame(MCSProtoTag tag, IMessage message)
        {
            using (var stream = new MemoryStream())
            {
                stream.WriteByte((byte)tag);
                message.WriteDelimitedTo(stream);
                return stream.ToArray();
            }
        }
    }
}
