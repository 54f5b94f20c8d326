/*
 * Runs the full FCM registration in order: GCM checkin and registration, a Firebase installation,
 * creation of new keys, and then an FCM registration that combines the GCM token with the new
 * public key and secret. The resulting token is given to the token sender before the method
 * returns. Each step needs values from the one before it, so the order cannot change. The result
 * bundles the GCM credentials with the FCM token, the private key and the authentication secret.
 */
using Firebase.Cloud.Messaging.Components.GcmDriver;
using Firebase.Cloud.Messaging.Engine;
using Firebase.Cloud.Messaging.Fcm;
using Firebase.Cloud.Messaging.Fcm.Apis;
using Firebase.Cloud.Messaging.Fcm.Data;
using Firebase.Cloud.Messaging.Gcm;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Firebase.Cloud.Messaging.Register
{
    public class FcmRegister : IRegister
    {
        private readonly RegisterToFcmConfig config;

        private readonly IGCMTokenSender tokenSender;

        public FcmRegister(RegisterToFcmConfig config, IGCMTokenSender tokenSender)
        {
            this.config = config;
            this.tokenSender = tokenSender;
        }

        public async Task<Registration> RegisterAndSend(CancellationToken cancellationToken)
        {
            GServicesSettings settings = new GServicesSettings();

            string checkinUrl = settings.GetCheckinUrl();
            string checkinRegUrl = settings.GetRegistrationUrl();

            GcmRegister gcmRegister = new GcmRegister(checkinUrl, checkinRegUrl);
            FcmApis fcm = new FcmApis();

            // Server.Base64Key is the GCM sender here, not a key from the config.
            GcmRegistration gcmRegistration = await gcmRegister.Register(Server.Base64Key, cancellationToken);
            InstallationsResponseData fidResponse = await fcm.PostInstallations(this.config.AppID, this.config.ProjectID, this.config.ApiKey, cancellationToken);
            CryptoKeys keys = Cryptographer.CreateKeys();
            // The installation's auth token authorizes this call, which carries the new public
            // key, the secret and the GCM token; the Token in its reply becomes the registration
            // token.
            RegistrationResponceData registration = await fcm.PostRegistrations(this.config.ProjectID, this.config.ApiKey, keys.AuthenticationSecret, fidResponse.AuthToken.Token, keys.PublicKey, gcmRegistration.Token, cancellationToken);
            // The token is sent before the result is built. If the sender fails, the caller gets
            // an exception and no registration object, even though every registration call has
            // already succeeded.
            await tokenSender.Send(registration.Token, cancellationToken);

            return new FirebaseRegistration(gcmRegistration.AppId, gcmRegistration.AndroidId, gcmRegistration.SecurityToken,
                                            registration.Token, keys.PrivateKey, keys.AuthenticationSecret);
        }
    }
}
