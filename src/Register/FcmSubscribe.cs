/*
 * Registers by subscribing a GCM token to an authorized entity. It checks in with GCM using the
 * fixed server key as sender, then calls PostSubscribe, which returns the final token together
 * with the private key and authentication secret. These are packed into a FirebaseRegistration,
 * and the token goes to the token sender before the method returns. Unlike FcmRegister, it creates
 * no keys itself and needs no API key or project ID.
 */
using Firebase.Cloud.Messaging.Components.GcmDriver;
using Firebase.Cloud.Messaging.Engine;
using Firebase.Cloud.Messaging.Fcm;
using Firebase.Cloud.Messaging.Fcm.Apis;
using Firebase.Cloud.Messaging.Gcm;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Firebase.Cloud.Messaging.Register
{
    public class FcmSubscribe : IRegister
    {
        /// <summary>
        /// Passed unchanged to PostSubscribe; it is not checked for null here.
        /// </summary>
        private readonly string authorizedEntity;

        private readonly IGCMTokenSender tokenSender;

        public FcmSubscribe(string authorizedEntity, IGCMTokenSender tokenSender)
        {
            this.authorizedEntity = authorizedEntity;
            this.tokenSender = tokenSender;
        }

        public async Task<Registration> RegisterAndSend(CancellationToken cancellationToken)
        {
            GServicesSettings settings = new GServicesSettings();

            string checkinUrl = settings.GetCheckinUrl();
            string checkinRegUrl = settings.GetRegistrationUrl();

            GcmRegister gcmRegister = new GcmRegister(checkinUrl, checkinRegUrl);
            FcmApis fcm = new FcmApis();

            GcmRegistration gcmRegistration = await gcmRegister.Register(Server.Base64Key, cancellationToken);
            FcmRegistration registration = await fcm.PostSubscribe(authorizedEntity, gcmRegistration.Token, cancellationToken);

            var result = new FirebaseRegistration(gcmRegistration.AppId,
                                                  gcmRegistration.AndroidId,
                                                  gcmRegistration.SecurityToken,
                                                  registration.Token,
                                                  registration.PrivateKey,
                                                  registration.AuthenticationSecret);
            // A cancellation that arrived during the earlier awaits stops the method here, before
            // the token is sent.
            cancellationToken.ThrowIfCancellationRequested();
            await tokenSender.Send(result.Token, cancellationToken);  
            
            // Even after the token has been sent, a late cancellation throws instead of returning
            // the result.
            cancellationToken.ThrowIfCancellationRequested();
            return result;
        }
    }
}
