/*
 * Web Push form of Registration. It passes the app ID, Android ID, security token, private key and
 * authentication secret to the base class and adds the GCM token, the public key, the chosen
 * encoding and a send URI.
 */
using Firebase.Cloud.Messaging.Engine;
using System;
using System.Text;

namespace Firebase.Cloud.Messaging
{
    public class WebPushRegistration : Registration
    {
        public WebPushRegistration(string appId, ulong androidId, ulong securityToken, string gcmToken, CryptoKeys keys, CryptEncoding encoding) : base(appId, androidId, securityToken, keys.PrivateKey, keys.AuthenticationSecret)
        {
            this.GcmToken = gcmToken;
            // The GCM token is appended unescaped to a fixed send path and forms the end of the
            // URI.
            this.Uri = "https://fcm.googleapis.com/fcm/send/" + gcmToken;
            this.PublicKey = keys.PublicKey;
            this.Encoding = encoding;
        }

        public string GcmToken { get; }

        public byte[] PublicKey { get; }

        public string Uri { get; }

        public CryptEncoding Encoding { get; }
    }
}
