/*
 * Exercises registration against StandInServer: FcmRegister and FcmSubscribe for FCM tokens,
 * WebPushApiRegister and WebPushSubscription for web push, refused requests, and cancellation.
 * Each test compares what a registration returns with what the server recorded in its Devices,
 * GcmTokens and PushTokens maps. It also compares it with what the Sender fake was handed.
 * CancellingRegister wraps a real register and cancels just after that register finishes.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Firebase.Cloud.Messaging.Components.GcmDriver;
using Firebase.Cloud.Messaging.Engine;
using Firebase.Cloud.Messaging.Exceptions;
using Firebase.Cloud.Messaging.Fcm.Apis;
using Firebase.Cloud.Messaging.Register;
using Firebase.Cloud.Messaging.Stubs;
using Firebase.Cloud.Messaging.Utils;
using Org.BouncyCastle.Asn1.Sec;
using Org.BouncyCastle.Math;
using Xunit;

namespace Firebase.Cloud.Messaging.Tests
{
    [Collection("StandIn")]
    public class RegistrationTests
    {
        // Standard Base64 with '+', '/' and padding, so that its URL-safe form differs.
        const string ApplicationServerKey = "+/+/AQ==";

        readonly StandInServer server;

        public RegistrationTests(StandInFixture fixture)
        {
            this.server = fixture.Server;
        }

        [Fact]
        public async Task FcmRegisterReturnsTheIssuedCredentialsAndToken()
        {
            var sender = new Sender();
            var registration = (FirebaseRegistration)await new FcmRegister(new RegisterToFcmConfig("api-key", "app-id", "project"), sender)
                .RegisterAndSend(CancellationToken.None);

            Device device = this.server.Devices[registration.AndroidId];
            // The returned credentials match the device the server created, and the token reached
            // the sender exactly once.
            Assert.Equal(device.SecurityToken, registration.SecurityToken);
            Assert.Equal(registration.Token, Assert.Single(sender.Tokens));
            // The generated private key must be 32 bytes and the auth secret 16 bytes.
            Assert.Equal(32, registration.PrivateKey.Length);
            Assert.Equal(16, registration.AuthenticationSecret.Length);
            // Following the chain from push token to GCM token to device proves the token belongs
            // to the registered device.
            Assert.Same(device, this.server.GcmTokens[this.server.PushTokens[registration.Token].GcmToken].Device);
        }

        [Fact]
        public async Task FcmSubscribeKeepsTheKeysItSent()
        {
            var sender = new Sender();
            var registration = (FirebaseRegistration)await new FcmSubscribe("entity", sender).RegisterAndSend(CancellationToken.None);

            Assert.Equal(registration.Token, Assert.Single(sender.Tokens));
            PushBinding binding = this.server.PushTokens[registration.Token];
            // The server keeps keys in URL-safe Base64, so the returned bytes are converted before
            // comparing.
            Assert.Equal(UrlSafeBase64Convertor.ToBase64Url(registration.AuthenticationSecret), binding.AuthSecret);
            // Rebuilds the public key from the returned private key. The P-256 generator is
            // multiplied by the private key, read as an unsigned big-endian number, and encoded
            // uncompressed. The result must equal the key the server was sent.
            byte[] publicKey = SecNamedCurves.GetByName("secp256r1").G.Multiply(new BigInteger(1, registration.PrivateKey)).Normalize().GetEncoded(false);
            Assert.Equal(UrlSafeBase64Convertor.ToBase64Url(publicKey), binding.PublicKey);
        }

        [Fact]
        public async Task WebPushApiRegisterRegistersTheKeyAsSender()
        {
            WebPushRegistration registration = await new WebPushApiRegister(ApplicationServerKey).Register(CancellationToken.None);

            Assert.EndsWith("/" + registration.GcmToken, registration.Uri);
            // The server records the sender key in URL-safe form: "+/+/AQ==" becomes "-_-_AQ",
            // with '+' turned to '-', '/' to '_' and the padding dropped.
            Assert.Equal("-_-_AQ", this.server.GcmTokens[registration.GcmToken].Sender);
            // 65 bytes is the size of an uncompressed P-256 point.
            Assert.Equal(65, registration.PublicKey.Length);
            Assert.Equal(CryptEncoding.AesGsm, registration.Encoding);
        }

        [Fact]
        public async Task WebPushSubscriptionHandsTheRegistrationOn()
        {
            var sender = new Sender();
            var registration = (WebPushRegistration)await new WebPushSubscription(new WebPushApiRegister(ApplicationServerKey), sender)
                .RegisterAndSend(CancellationToken.None);

            // The sender receives exactly the values of the registration returned to the caller.
            Assert.Equal(registration.Uri, sender.Uri);
            Assert.Equal(registration.PublicKey, sender.PublicKey);
            Assert.Equal(registration.AuthenticationSecret, sender.AuthSecret);
            Assert.Equal(registration.Encoding, sender.Encoding);
        }

        [Fact]
        public async Task RefusedCallsFailTheJobs()
        {
            // An empty key is refused, and the failure surfaces as InvalidOperationException
            // wrapping InvalidGcmTokenException.
            var error = await Assert.ThrowsAsync<InvalidOperationException>(() => new WebPushApiRegister(string.Empty).Register(CancellationToken.None));
            Assert.IsType<InvalidGcmTokenException>(error.InnerException);

            var sender = new Sender();
            // An empty API key fails the FCM request before the sender is ever reached.
            await Assert.ThrowsAsync<HttpRequestException>(() => new FcmRegister(new RegisterToFcmConfig(string.Empty, "app-id", "project"), sender)
                .RegisterAndSend(CancellationToken.None));
            Assert.Empty(sender.Tokens);

            WebPushRegistration gcm = await new WebPushApiRegister(ApplicationServerKey).Register(CancellationToken.None);
            // PostRegistrations with these arguments fails with HttpRequestException, even though
            // the GCM token was freshly issued by the server.
            await Assert.ThrowsAsync<HttpRequestException>(() => new FcmApis().PostRegistrations("project", "api-key", new byte[16], "unknown", new byte[65], gcm.GcmToken, CancellationToken.None));
        }

        [Fact]
        public async Task CancellationStopsWebPushSubscriptionBeforeItsSender()
        {
            var sender = new Sender();
            using (var cancellation = new CancellationTokenSource())
            {
                var register = new CancellingRegister(new WebPushApiRegister(ApplicationServerKey), cancellation);
                // The token is cancelled only after the inner registration has succeeded. The
                // exception and the empty sender show that WebPushSubscription checks for
                // cancellation before calling its sender.
                await Assert.ThrowsAsync<OperationCanceledException>(() => new WebPushSubscription(register, sender).RegisterAndSend(cancellation.Token));
            }

            Assert.Null(sender.Uri);
        }

        /// <summary>
        /// One fake serves both sender interfaces: FCM tokens collect in Tokens, and web push
        /// details stay in the fields from the last call.
        /// </summary>
        class Sender : IGCMTokenSender, IWebPushInfoSender
        {
            public List<string> Tokens { get; } = new List<string>();
            public string Uri;
            public byte[] PublicKey;
            public byte[] AuthSecret;
            public CryptEncoding Encoding;

            public Task Send(string token, CancellationToken cancellationToken)
            {
                this.Tokens.Add(token);
                return Task.CompletedTask;
            }

            public Task Send(string uri, byte[] publicKey, byte[] authSecret, CryptEncoding encoding, CancellationToken cancellationToken)
            {
                this.Uri = uri;
                this.PublicKey = publicKey;
                this.AuthSecret = authSecret;
                this.Encoding = encoding;
                return Task.CompletedTask;
            }
        }

        /// <summary>
        /// Registers, then cancels, as a caller does that gives up while the registration runs.
        /// </summary>
        class CancellingRegister : IGcmWebPushRegister
        {
            readonly IGcmWebPushRegister inner;
            readonly CancellationTokenSource cancellation;

            public CancellingRegister(IGcmWebPushRegister inner, CancellationTokenSource cancellation)
            {
                this.inner = inner;
                this.cancellation = cancellation;
            }

            public async Task<WebPushRegistration> Register(CancellationToken cancellationToken)
            {
                // The caller's token passes straight through, so the inner registration runs to
                // completion before the cancel.
                WebPushRegistration registration = await this.inner.Register(cancellationToken);
                this.cancellation.Cancel();
                return registration;
            }
        }
    }
}
