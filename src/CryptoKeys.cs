/*
 * Holds a public key, a private key and an authentication secret as byte arrays. They are set once
 * in the constructor, and the same array references are kept and exposed read-only.
 */
namespace Firebase.Cloud.Messaging
{
    public class CryptoKeys
    {
        public CryptoKeys(byte[] publicKey, byte[] privateKey, byte[] authSecret)
        {
            this.PublicKey = publicKey;
            this.PrivateKey = privateKey;
            this.AuthenticationSecret = authSecret;
        }

        public byte[] PublicKey { get; }

        public byte[] PrivateKey { get; }

        public byte[] AuthenticationSecret { get; }
    }
}
