/*
 * Immutable result of a subscribe call: a token plus the private key and authentication secret.
 * FcmSubscribe passes these into a FirebaseRegistration.
 */
namespace Firebase.Cloud.Messaging.Fcm
{
    public class FcmRegistration
    {
        public FcmRegistration(string token, byte[] privateKey, byte[] authenticationSecret)
        {
            this.Token = token;
            this.PrivateKey = privateKey;
            this.AuthenticationSecret = authenticationSecret;
        }

        public string Token { get; }

        public byte[] PrivateKey { get; }

        public byte[] AuthenticationSecret { get; }
    }
}
