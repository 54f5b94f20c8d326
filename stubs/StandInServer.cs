// Stand-in for Google's push servers (device checkin, GCM registration, Firebase installations,
// FCM registrations, the legacy FCM subscribe call, FCM send and the MCS push connection), for
// running the library on this machine. It keeps its devices, tokens and messages in memory and
// answers from them.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using CheckinProto;
using Firebase.Cloud.Messaging.Utils;
using Google.Protobuf;
using McsProto;
using Newtonsoft.Json.Linq;

namespace Firebase.Cloud.Messaging.Stubs
{
    public class Device
    {
        public ulong AndroidId;
        public ulong SecurityToken;
        public readonly List<QueuedMessage> Queue = new List<QueuedMessage>();
        public McsSession Session;
        public LoginRequest LastLogin;
    }

    /// <summary>
    /// A message for a device; StreamId is its server stream id once sent in the current session.
    /// </summary>
    public class QueuedMessage
    {
        public DataMessageStanza Message;
        public int StreamId;
    }

    /// <summary>
    /// What a register3 call bound its GCM token to.
    /// </summary>
    public class GcmBinding
    {
        public Device Device;
        public string App;
        public string Sender;
    }

    /// <summary>
    /// What an FCM token from the registrations or subscribe call is bound to.
    /// </summary>
    public class PushBinding
    {
        public string GcmToken;
        public string PublicKey;
        public string AuthSecret;
    }

    public class StandInServer : IDisposable
    {
        private readonly object gate = new object();
        private readonly RandomNumberGenerator random = RandomNumberGenerator.Create();
        private readonly HashSet<string> installationAuthTokens = new HashSet<string>();
        private readonly X509Certificate2 certificate;
        private readonly int heartbeatIntervalMs;
        private readonly HttpListener http = new HttpListener();
        private readonly TcpListener mcs;
        private int persistentIdCounter;

        public StandInServer(int httpPort, int mcsPort, int heartbeatIntervalMs, X509Certificate2 certificate)
        {
            this.HttpPort = httpPort;
            this.heartbeatIntervalMs = heartbeatIntervalMs;
            this.certificate = certificate;
            // Serves plain HTTP on the loopback address, while the Google endpoints that FcmApis
            // uses by default are HTTPS.
            this.http.Prefixes.Add($"http://127.0.0.1:{httpPort}/");
            this.mcs = new TcpListener(IPAddress.Loopback, mcsPort);
        }

        public Dictionary<ulong, Device> Devices { get; } = new Dictionary<ulong, Device>();

        public Dictionary<string, GcmBinding> GcmTokens { get; } = new Dictionary<string, GcmBinding>();

        public Dictionary<string, PushBinding> PushTokens { get; } = new Dictionary<string, PushBinding>();

        public int HttpPort { get; }

        public int McsPort => ((IPEndPoint)this.mcs.LocalEndpoint).Port;

        /// <summary>
        /// The settings that point the library at this stand-in.
        /// </summary>
        public Dictionary<string, string> Settings => new Dictionary<string, string>
        {
            { "GCM_CHECKIN_URL", $"http://127.0.0.1:{this.HttpPort}/checkin" },
            { "GCM_REGISTRATION_URL", $"http://127.0.0.1:{this.HttpPort}/c2dm/register3" },
            { "GCM_MCS_HOSTNAME", "localhost" },
            { "GCM_MCS_PORT", this.McsPort.ToString() },
            { "FCM_INSTALLATIONS_URL", $"http://127.0.0.1:{this.HttpPort}/" },
            { "FCM_REGISTRATIONS_URL", $"http://127.0.0.1:{this.HttpPort}/" },
            { "FCM_SUBSCRIBE_URL", $"http://127.0.0.1:{this.HttpPort}/fcm/connect/subscribe" },
        };

        /// <summary>
        /// Finds stubs/cert/localhost.pfx, made by make-cert.sh, above the running program.
        /// </summary>
        public static X509Certificate2 LoadCertificate()
        {
            for (var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory); dir != null; dir = dir.Parent)
            {
                string path = Path.Combine(dir.FullName, "stubs", "cert", "localhost.pfx");
                if (File.Exists(path))
                {
                    return new X509Certificate2(path, "localhost");
                }
            }

            throw new FileNotFoundException("stubs/cert/localhost.pfx not found: run stubs/make-cert.sh first.");
        }

        public void Start()
        {
            this.http.Start();
            this.mcs.Start();
            new Thread(this.AcceptHttp) { IsBackground = true }.Start();
            new Thread(this.AcceptMcs) { IsBackground = true }.Start();
            Log($"HTTP on 127.0.0.1:{this.HttpPort}, MCS over TLS on localhost:{this.McsPort}, heartbeat interval {this.heartbeatIntervalMs} ms");
        }

        /// <summary>
        /// Closes every device's MCS connection; queued messages stay queued.
        /// </summary>
        public void DropConnections()
        {
            lock (this.gate)
            {
                foreach (Device device in this.Devices.Values.Where(d => d.Session != null))
                {
                    Log($"dropping the connection of device {device.AndroidId}");
                    device.Session.Close();
                    device.Session = null;
                }
            }
        }

        public void Dispose()
        {
            this.http.Close();
            this.mcs.Stop();
            this.DropConnections();
        }

        internal static void Log(string text)
        {
            Console.WriteLine("[stand-in] " + text);
        }

        internal void Login(McsSession session, LoginRequest login)
        {
            lock (this.gate)
            {
                ulong.TryParse(login.User, out ulong androidId);
                if (!this.Devices.TryGetValue(androidId, out Device device) || device.SecurityToken.ToString() != login.AuthToken)
                {
                    Log($"login refused for device {login.User}");
                    session.Write(new LoginResponse { Id = login.Id, Error = new ErrorInfo { Code = 401, Message = "unknown device" } });
                    session.Close();
                    return;
                }

                device.Session?.Close();
                device.Session = session;
                device.LastLogin = login;
                session.Device = device;
                int confirmed = device.Queue.RemoveAll(q => login.ReceivedPersistentId.Contains(q.Message.PersistentId));
                Log($"login of device {androidId}: {login.ReceivedPersistentId.Count} received ids ({confirmed} queued messages confirmed), {device.Queue.Count} to send");
                session.Write(new LoginResponse
                {
                    Id = login.Id,
                    HeartbeatConfig = new HeartbeatConfig { IntervalMs = this.heartbeatIntervalMs },
                    ServerTimestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                });
                foreach (QueuedMessage queued in device.Queue)
                {
                    this.Send(session, queued);
                }
            }
        }

        internal void Handle(McsSession session, IMessage message)
        {
            lock (this.gate)
            {
                Device device = session.Device;
                int lastReceived = Base.Utils.GetLastStreamIdReceived(message);
                bool streamAck = message is IqStanza iq && iq.Extension?.Id == 13;
                int acked = device.Queue.RemoveAll(q => q.StreamId != 0 && (streamAck || q.StreamId <= lastReceived));
                Log($"device {device.AndroidId} sent {message.Descriptor.Name} (last stream id received {lastReceived}), {acked} messages acknowledged");
                if (message is HeartbeatPing)
                {
                    session.Write(new HeartbeatAck());
                }
            }
        }

        internal void Disconnected(McsSession session)
        {
            lock (this.gate)
            {
                if (session.Device?.Session == session)
                {
                    session.Device.Session = null;
                    Log($"device {session.Device.AndroidId} disconnected");
                }
            }
        }

        private void Send(McsSession session, QueuedMessage queued)
        {
            try
            {
                queued.StreamId = session.Write(queued.Message);
                Log($"sent message {queued.Message.PersistentId} to device {session.Device.AndroidId} as stream id {queued.StreamId}");
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException || e.InnerException is IOException)
            {
                Log($"message {queued.Message.PersistentId} stays queued: the connection is closed");
            }
        }

        private void AcceptMcs()
        {
            try
            {
                while (true)
                {
                    TcpClient client = this.mcs.AcceptTcpClient();
                    var session = new McsSession(this, client, this.certificate);
                    new Thread(session.Run) { IsBackground = true }.Start();
                }
            }
            catch (Exception) when (!this.mcs.Server.IsBound)
            {
                // Stopped.
            }
        }

        private void AcceptHttp()
        {
            while (this.http.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = this.http.GetContext();
                }
                catch (Exception)
                {
                    return;
                }

                ThreadPool.QueueUserWorkItem(_ => this.Serve(context));
            }
        }

        private void Serve(HttpListenerContext context)
        {
            HttpListenerRequest request = context.Request;
            string path = request.Url.AbsolutePath;
            byte[] body;
            using (var buffer = new MemoryStream())
            {
                request.InputStream.CopyTo(buffer);
                body = buffer.ToArray();
            }

            int status = 200;
            byte[] answer;
            try
            {
                lock (this.gate)
                {
                    if (path == "/checkin")
                    {
                        answer = this.Checkin(body);
                    }
                    else if (path == "/c2dm/register3")
                    {
                        answer = Encoding.UTF8.GetBytes(this.Register3(request.Headers["Authorization"], ParseForm(body)));
                    }
                    else if (path.StartsWith("/projects/") && path.EndsWith("/installations"))
                    {
                        answer = Json(this.Installations(request.Headers, path, JObject.Parse(Encoding.UTF8.GetString(body))));
                    }
                    else if (path.StartsWith("/projects/") && path.EndsWith("/registrations"))
                    {
                        answer = Json(this.Registrations(request.Headers, path, JObject.Parse(Encoding.UTF8.GetString(body))));
                    }
                    else if (path == "/fcm/connect/subscribe")
                    {
                        answer = Json(this.Subscribe(ParseForm(body)));
                    }
                    else if (path.StartsWith("/fcm/send/"))
                    {
                        answer = Json(this.SendMessage(path.Substring("/fcm/send/".Length), body));
                    }
                    else
                    {
                        throw new Refusal(404, "no such call");
                    }
                }
            }
            catch (Exception e)
            {
                status = e is Refusal refusal ? refusal.Status : 400;
                answer = Encoding.UTF8.GetBytes(e.Message);
                Log($"{path} refused: {status} {e.Message}");
            }

            context.Response.StatusCode = status;
            context.Response.OutputStream.Write(answer, 0, answer.Length);
            context.Response.Close();
        }

        private byte[] Checkin(byte[] body)
        {
            AndroidCheckinRequest request = AndroidCheckinRequest.Parser.ParseFrom(body);
            Device device;
            if (request.Id == 0)
            {
                device = new Device { AndroidId = this.NewId(), SecurityToken = this.NewId() };
                this.Devices[device.AndroidId] = device;
                Log($"checkin: new device {device.AndroidId} for {request}");
            }
            else if (!this.Devices.TryGetValue((ulong)request.Id, out device) || device.SecurityToken != request.SecurityToken)
            {
                throw new Refusal(401, $"unknown device {request.Id}");
            }
            else
            {
                Log($"checkin: device {device.AndroidId} again");
            }

            return new AndroidCheckinResponse { AndroidId = device.AndroidId, SecurityToken = device.SecurityToken }.ToByteArray();
        }

        private string Register3(string authorization, Dictionary<string, string> form)
        {
            string[] credentials = (authorization ?? string.Empty).Replace("AidLogin ", string.Empty).Split(':');
            ulong.TryParse(credentials[0], out ulong androidId);
            if (credentials.Length != 2 || !this.Devices.TryGetValue(androidId, out Device device) ||
                device.SecurityToken.ToString() != credentials[1] || Field(form, "device") != credentials[0])
            {
                Log($"register3: refused device {credentials[0]}");
                return "Error=AUTHENTICATION_FAILED";
            }

            if (string.IsNullOrEmpty(Field(form, "sender")))
            {
                Log("register3: refused, no sender");
                return "Error=INVALID_SENDER";
            }

            string token = this.NewToken();
            this.GcmTokens[token] = new GcmBinding { Device = device, App = Field(form, "app"), Sender = form["sender"] };
            Log($"register3: GCM token {token} for device {androidId}, sender {form["sender"]}");
            return "token=" + token;
        }

        private JObject Installations(System.Collections.Specialized.NameValueCollection headers, string path, JObject body)
        {
            RequireApiKey(headers);
            string fid = (string)body["fid"] ?? throw new Refusal(400, "no fid");
            string authToken = this.NewToken();
            this.installationAuthTokens.Add(authToken);
            Log($"installations: FID {fid} for app {body["appId"]}");
            // The auth tokens issued here never expire, whatever expiresIn says; real Firebase
            // installations auth tokens stop being accepted once they expire.
            return new JObject
            {
                ["name"] = path.Substring(1) + "/" + fid,
                ["fid"] = fid,
                ["refreshToken"] = this.NewToken(),
                ["authToken"] = new JObject { ["token"] = authToken, ["expiresIn"] = "604800s" },
            };
        }

        private JObject Registrations(System.Collections.Specialized.NameValueCollection headers, string path, JObject body)
        {
            RequireApiKey(headers);
            string authToken = (headers["x-goog-firebase-installations-auth"] ?? string.Empty).Replace("FIS ", string.Empty);
            if (!this.installationAuthTokens.Contains(authToken))
            {
                throw new Refusal(401, "unknown installations auth token");
            }

            JObject web = (JObject)body["web"];
            string token = this.Bind((string)web?["endpoint"], (string)web["p256dh"], (string)web["auth"]);
            Log($"registrations: FCM token {token}");
            return new JObject { ["name"] = path.Substring(1) + "/" + token, ["token"] = token, ["web"] = web };
        }

        private JObject Subscribe(Dictionary<string, string> form)
        {
            string token = this.Bind(Field(form, "endpoint"), Field(form, "encryption_key"), Field(form, "encryption_auth"));
            Log($"subscribe: token {token} for {Field(form, "authorized_entity")}");
            return new JObject { ["token"] = token, ["pushSet"] = this.NewToken() };
        }

        /// <summary>
        /// Any body is queued as raw data with no authorization and no encryption, and the public
        /// key and auth secret kept in PushBinding are never read. Web push through FCM delivers
        /// payloads encrypted for the subscriber's p256dh key and auth secret.
        /// </summary>
        private JObject SendMessage(string token, byte[] body)
        {
            string gcmToken = this.PushTokens.TryGetValue(token, out PushBinding push) ? push.GcmToken : token;
            if (!this.GcmTokens.TryGetValue(gcmToken, out GcmBinding binding))
            {
                throw new Refusal(404, $"unknown token {token}");
            }

            var queued = new QueuedMessage
            {
                Message = new DataMessageStanza
                {
                    From = binding.Sender,
                    Category = binding.App,
                    PersistentId = $"0:{++this.persistentIdCounter}%{binding.Device.AndroidId}",
                    RawData = ByteString.CopyFrom(body),
                },
            };
            binding.Device.Queue.Add(queued);
            Log($"send: message {queued.Message.PersistentId} of {body.Length} bytes queued for device {binding.Device.AndroidId}");
            if (binding.Device.Session != null)
            {
                this.Send(binding.Device.Session, queued);
            }

            return new JObject { ["persistentId"] = queued.Message.PersistentId };
        }

        /// <summary>
        /// Binds a new FCM token to the GCM token that the endpoint ends in.
        /// </summary>
        private string Bind(string endpoint, string publicKey, string authSecret)
        {
            string gcmToken = endpoint?.Substring(endpoint.LastIndexOf('/') + 1);
            if (gcmToken == null || !this.GcmTokens.ContainsKey(gcmToken))
            {
                throw new Refusal(400, $"endpoint {endpoint} names no GCM token");
            }

            string token = this.NewToken();
            this.PushTokens[token] = new PushBinding { GcmToken = gcmToken, PublicKey = publicKey, AuthSecret = authSecret };
            return token;
        }

        private static void RequireApiKey(System.Collections.Specialized.NameValueCollection headers)
        {
            // Only checks that a key is present, whereas Google APIs refuse a key that is not
            // valid.
            if (string.IsNullOrEmpty(headers["x-goog-api-key"]))
            {
                throw new Refusal(403, "no API key");
            }
        }

        private static Dictionary<string, string> ParseForm(byte[] body)
        {
            return Encoding.UTF8.GetString(body).Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(pair => pair.Split(new[] { '=' }, 2))
                .ToDictionary(pair => Uri.UnescapeDataString(pair[0].Replace('+', ' ')), pair => Uri.UnescapeDataString(pair.Length > 1 ? pair[1].Replace('+', ' ') : string.Empty));
        }

        private static string Field(Dictionary<string, string> form, string name)
        {
            return form.TryGetValue(name, out string value) ? value : null;
        }

        private static byte[] Json(JObject value)
        {
            return Encoding.UTF8.GetBytes(value.ToString());
        }

        /// <summary>
        /// A random id above zero that also fits a signed 64-bit number.
        /// </summary>
        private ulong NewId()
        {
            byte[] bytes = new byte[8];
            this.random.GetBytes(bytes);
            return (BitConverter.ToUInt64(bytes, 0) & long.MaxValue) | 1;
        }

        private string NewToken()
        {
            byte[] bytes = new byte[24];
            this.random.GetBytes(bytes);
            return UrlSafeBase64Convertor.ToBase64Url(bytes);
        }

        private class Refusal : Exception
        {
            public Refusal(int status, string message)
                : base(message)
            {
                this.Status = status;
            }

            public int Status { get; }
        }
    }
}
