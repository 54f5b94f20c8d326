/*
 * Chains a GCM web push registration with sending its subscription details. The injected
 * registerer produces the registration, then the endpoint URI, public key, authentication secret
 * and encoding go to the injected sender. The same registration object is returned as the
 * Registration result.
 */
using Firebase.Cloud.Messaging.Components.GcmDriver;
using Firebase.Cloud.Messaging.Engine;
using Firebase.Cloud.Messaging.Fcm.Apis;
using Firebase.Cloud.Messaging.Gcm;
using System;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Firebase.Cloud.Messaging.Register
{
    public class WebPushSubscription : IRegister
    {
        private readonly IGcmWebPushRegister gcmRegister;
        private readonly IWebPushInfoSender sender;

        public WebPushSubscription(IGcmWebPushRegister gcmRegister, IWebPushInfoSender sender)
        {
            this.gcmRegister = gcmRegister;
            this.sender = sender;
        }

        public async Task<Registration> RegisterAndSend(CancellationToken cancellationToken)
        {
            WebPushRegistration registration = await gcmRegister.Register(cancellationToken);
            // Checked between the steps, so a cancel during registration stops before anything is
            // sent.
            cancellationToken.ThrowIfCancellationRequested();
            await sender.Send(registration.Uri, registration.PublicKey, registration.AuthenticationSecret,
                              registration.Encoding, cancellationToken);
            // A cancel that arrives while sending throws here instead of returning the
            // registration.
            cancellationToken.ThrowIfCancellationRequested();
            return registration;
        }
    }
}
