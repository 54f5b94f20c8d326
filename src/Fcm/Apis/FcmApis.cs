/*
 * PostInstallations sends a fresh FID under the API key. PostRegistrations sends an installations
 * auth token together with a given public key and auth secret, while PostSubscribe generates its
 * own keys instead. All three go through one Post helper, which adds the headers, throws with the
 * status and body on failure and parses the JSON answer.
 */
using Firebase.Cloud.Messaging.Engine;
using Firebase.Cloud.Messaging.Fcm.Data;
using Firebase.Cloud.Messaging.Utils;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Firebase.Cloud.Messaging.Fcm.Apis
{
    /// <summary>
    /// The Firebase installations call, the FCM registrations call and the legacy FCM subscribe
    /// call. Each base URL has a default, which an environment variable of its name replaces. A
    /// non-success answer throws an <see cref="HttpRequestException"/>.
    /// </summary>
    internal class FcmApis
    {
        private const string DefaultInstallationsUrl = "https://firebaseinstallations.googleapis.com/v1/";
        private const string DefaultRegistrationsUrl = "https://fcmregistrations.googleapis.com/v1/";
        private const string DefaultSubscribeUrl = "https://fcm.googleapis.com/fcm/connect/subscribe";
        private const string SendEndpoint = "https://fcm.googleapis.com/fcm/send/";

        /// <summary>
        /// Null properties are left out of JSON bodies rather than written as null.
        /// </summary>
        private static readonly JsonSerializerSettings JsonSettings = new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore };

        /// <summary>
        /// Field initializers read the environment when the instance is built, so a variable set
        /// later is not seen. The installations and registrations bases must end in a slash,
        /// because paths are appended to them directly.
        /// </summary>
        private readonly string installationsUrl = Environment.GetEnvironmentVariable("FCM_INSTALLATIONS_URL") ?? DefaultInstallationsUrl;
        private readonly string registrationsUrl = Environment.GetEnvironmentVariable("FCM_REGISTRATIONS_URL") ?? DefaultRegistrationsUrl;
        private readonly string subscribeUrl = Environment.GetEnvironmentVariable("FCM_SUBSCRIBE_URL") ?? DefaultSubscribeUrl;

        public Task<InstallationsResponseData> PostInstallations(string appId, string projectId, string apiKey, CancellationToken cancellationToken)
        {
            // A new FID is made on every call, so each call asks for a new installation.
            var body = new InstallationsRequestBody
            {
                AppId = appId,
                AuthVersion = "FIS_v2",
                Fid = CreateFid(),
                SdkVersion = "w:0.6.4",
            };
            // The client header carries this heartbeat JSON, with an empty heartbeat list, in
            // URL-safe Base64.
            string heartbeat = JsonConvert.SerializeObject(new Heartbeat { Heartbeats = new object[0], Version = 2 });
            var headers = new Dictionary<string, string>
            {
                { "x-goog-api-key", apiKey },
                { "x-firebase-client", UrlSafeBase64Convertor.ToBase64Url(Encoding.UTF8.GetBytes(heartbeat)) },
            };
            // With project id p, the path under the base is projects/p/installations.
            return Post<InstallationsResponseData>(this.installationsUrl + "projects/" + projectId + "/installations", JsonContent(body), headers, cancellationToken);
        }

        public Task<RegistrationResponceData> PostRegistrations(string projectId, string apiKey, byte[] authSecret, string authToken, byte[] publicKey, string gcmToken, CancellationToken cancellationToken)
        {
            // The endpoint is the send base followed by the GCM token. The public key and auth
            // secret are sent as URL-safe Base64.
            var body = new RegistrationsRequestBody
            {
                Web = new WebDetails
                {
                    Auth = UrlSafeBase64Convertor.ToBase64Url(authSecret),
                    Endpoint = SendEndpoint + gcmToken,
                    P256dh = UrlSafeBase64Convertor.ToBase64Url(publicKey),
                },
            };
            var headers = new Dictionary<string, string>
            {
                { "x-goog-api-key", apiKey },
                { "x-goog-firebase-installations-auth", "FIS " + authToken },
            };
            return Post<RegistrationResponceData>(this.registrationsUrl + "projects/" + projectId + "/registrations", JsonContent(body), headers, cancellationToken);
        }

        /// <summary>
        /// Subscribes with fresh keys; the result keeps the private key and auth secret.
        /// </summary>
        public async Task<FcmRegistration> PostSubscribe(string authorizedEntity, string gcmToken, CancellationToken cancellationToken)
        {
            // Fresh keys are made on every call, so each subscription gets its own key pair and
            // secret.
            CryptoKeys keys = Cryptographer.CreateKeys();
            var form = new FormUrlEncodedContent(new Dictionary<string, string>
            {
                { "authorized_entity", authorizedEntity },
                { "endpoint", SendEndpoint + gcmToken },
                { "encryption_key", UrlSafeBase64Convertor.ToBase64Url(keys.PublicKey) },
                { "encryption_auth", UrlSafeBase64Convertor.ToBase64Url(keys.AuthenticationSecret) },
            });
            // The body is form-encoded and no extra headers are added; only the token of the
            // answer is used.
            FcmResponce response = await Post<FcmResponce>(this.subscribeUrl, form, new Dictionary<string, string>(), cancellationToken);
            // The result does not keep the public key, only the private key and the auth secret.
            return new FcmRegistration(response.Token, keys.PrivateKey, keys.AuthenticationSecret);
        }

        /// <summary>
        /// A Firebase installation id: 17 random bytes whose first four bits are 0111, URL-safe
        /// Base64, 22 characters.
        /// </summary>
        private static string CreateFid()
        {
            byte[] bytes = new byte[17];
            using (var random = RandomNumberGenerator.Create())
            {
                random.GetBytes(bytes);
            }

            // Keeps the low four bits and forces the high four to 0111, so 0xAB becomes 0x7B. The
            // first Base64 character then encodes 0111xx, which is index 28 to 31, so an FID
            // always starts with c, d, e or f.
            bytes[0] = (byte)(0x70 | (bytes[0] & 0x0F));
            // The Base64 text of 17 bytes is longer than 22 characters, so keeping 22 characters
            // keeps the first 132 bits.
            return UrlSafeBase64Convertor.ToBase64Url(bytes).Substring(0, 22);
        }

        private static HttpContent JsonContent(object body)
        {
            return new StringContent(JsonConvert.SerializeObject(body, JsonSettings), Encoding.UTF8, "application/json");
        }

        private static async Task<T> Post<T>(string url, HttpContent content, Dictionary<string, string> headers, CancellationToken cancellationToken)
        {
            // A new HttpClient is made for each call and disposed together with the request and
            // response when the call ends.
            using (var client = new HttpClient())
            using (var request = new HttpRequestMessage(HttpMethod.Post, url) { Content = content })
            {
                foreach (KeyValuePair<string, string> header in headers)
                {
                    request.Headers.Add(header.Key, header.Value);
                }

                // The cancellation token reaches the send only, not the reading of the body.
                using (HttpResponseMessage response = await client.SendAsync(request, cancellationToken))
                {
                    // The body is read before the status check, so the message of a failure can
                    // include the server's text.
                    string text = await response.Content.ReadAsStringAsync();
                    if (!response.IsSuccessStatusCode)
                    {
                        throw new HttpRequestException(string.Format("{0} answered {1}: {2}", url, (int)response.StatusCode, text));
                    }

                    return JsonConvert.DeserializeObject<T>(text);
                }
            }
        }
    }
}
