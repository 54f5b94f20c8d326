// Stand-in for Google's push servers: one device's MCS connection over TLS. It reads the version
// byte and the messages of the device, and writes the server's messages, each with the server
// stream id and the count of the device's messages received so far.
using System;
using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using Firebase.Cloud.Messaging.Base;
using Google.Protobuf;
using McsProto;

namespace Firebase.Cloud.Messaging.Stubs
{
    public class McsSession
    {
        private const byte MCSVersion = 41;

        private readonly StandInServer server;
        private readonly TcpClient client;
        private readonly SslStream stream;
        private readonly X509Certificate2 certificate;
        private int serverStreamId;
        private int clientStreamId;

        public McsSession(StandInServer server, TcpClient client, X509Certificate2 certificate)
        {
            this.server = server;
            this.client = client;
            this.certificate = certificate;
            this.stream = new SslStream(client.GetStream(), false);
        }

        public Device Device { get; set; }

        public void Run()
        {
            try
            {
                this.stream.AuthenticateAsServer(this.certificate);
                int version = this.stream.ReadByte();
                StandInServer.Log($"MCS connection, version {version}");
                if (this.Read() is LoginRequest login)
                {
                    this.server.Login(this, login);
                    for (IMessage message = this.Read(); message != null && this.Device != null; message = this.Read())
                    {
                        this.server.Handle(this, message);
                    }
                }
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException || e is InvalidOperationException || e.InnerException is IOException)
            {
                // The connection was closed or reset by either side. Mono wraps the IOException of a
                // blocking SslStream read or write in an AggregateException.
            }
            finally
            {
                this.server.Disconnected(this);
                this.Close();
            }
        }

        /// <summary>
        /// Writes a message and returns its server stream id. The first message is preceded by
        /// the version byte.
        /// </summary>
        public int Write(IMessage message)
        {
            message.SetLastStreamIdReceived(this.clientStreamId);
            using (var buffer = new MemoryStream())
            {
                if (this.serverStreamId == 0)
                {
                    buffer.WriteByte(MCSVersion);
                }

                buffer.WriteByte((byte)message.GetMCSProtoTag().Value);
                message.WriteDelimitedTo(buffer);
                this.stream.Write(buffer.ToArray(), 0, (int)buffer.Length);
            }

            return ++this.serverStreamId;
        }

        public void Close()
        {
            this.stream.Dispose();
            this.client.Close();
        }

        /// <summary>
        /// Reads the next message: its tag, its size as a varint, then its bytes. Null at the end
        /// of the stream.
        /// </summary>
        private IMessage Read()
        {
            int tag = this.stream.ReadByte();
            if (tag < 0)
            {
                return null;
            }

            int size = 0;
            for (int shift = 0, b = 0x80; (b & 0x80) != 0; shift += 7)
            {
                b = this.stream.ReadByte();
                if (b < 0)
                {
                    return null;
                }

                size |= (b & 0x7f) << shift;
            }

            byte[] bytes = new byte[size];
            for (int read = 0, count; read < size; read += count)
            {
                count = this.stream.Read(bytes, read, size - read);
                if (count == 0)
                {
                    return null;
                }
            }

            IMessage message = Base.Utils.BuildProtobufFromTag((MCSProtoTag)tag) ?? throw new InvalidOperationException($"unknown tag {tag}");
            message.MergeFrom(new CodedInputStream(bytes));
            this.clientStreamId++;
            return message;
        }
    }
}
