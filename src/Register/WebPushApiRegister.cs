/*
 * Registers with GCM for a Web Push subscription, using a caller-supplied public key as the
 * sender, and then creates a new local key set. The result wraps the GCM credentials and token
 * together with those keys and the AesGsm encoding in a WebPushRegistration.
 */
using Firebase.Cloud.Messaging.Engine;
using Firebase.Cloud.Messaging.Gcm;
using Firebase.Cloud.Messaging.Utils;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Firebase.Cloud.Messaging.Register
{
    public class WebPushApiRegister : IGcmWebPushRegister
    {
        private readonly string publicKeyBase64;

        public WebPushApiRegister(string publicKeyBase64)
        {
            this.publicKeyBase64 = publicKeyBase64;
        }

        public async Task<WebPushRegistration> Register(CancellationToken cancellationToken)
        {
            GServicesSettings settings = new GServicesSettings();

            string checkinUrl = settings.GetCheckinUrl();
            string checkinRegUrl = settings.GetRegistrationUrl();

            // Only swaps + and / for - and _ and drops padding; the key is neither validated nor
            // decoded. Example: QUJD+/== becomes QUJD-_.
            string senderId = UrlSafeBase64Convertor.ToBase64Url(publicKeyBase64);
            GcmRegister gcmRegister = new GcmRegister(checkinUrl, checkinRegUrl);
            GcmRegistration registration = await gcmRegister.Register(senderId, cancellationToken);
            // These keys are separate from the sender key given to GCM, and only these new keys go
            // into the returned registration.
            CryptoKeys keys = Cryptographer.CreateKeys();

            return new WebPushRegistration(registration.AppId, registration.AndroidId,
                                           registration.SecurityToken, registration.Token,
                                           keys, CryptEncoding.AesGsm);
        }
    }
}
