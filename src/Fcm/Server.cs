/*
 * Exposes a fixed 65-byte key as URL-safe base64, computed on the first read and cached in a
 * static field. FcmRegister and FcmSubscribe send it as the GCM sender.
 */
using Firebase.Cloud.Messaging.Utils;

namespace Firebase.Cloud.Messaging.Fcm
{
    internal static class Server
    {
        // Placeholder: the server's uncompressed P-256 public key (65 bytes).
        private static readonly byte[] key = new byte[65];

        private static string base64Key;

        public static string Base64Key
        {
            get
            {
                // Any 65 bytes encode to 88 base64 characters ending in one pad sign; ToBase64Url
                // strips it, leaving 87.
                if (base64Key is null)
                    base64Key = UrlSafeBase64Convertor.ToBase64Url(key);
                return base64Key;
            }
        }
    }
}
