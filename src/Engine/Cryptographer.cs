/*
 * Creates fresh key material from one shared SecureRandom on every call. FcmApis.PostSubscribe
 * sends the public key and auth secret to the server and keeps the private key and the secret.
 */
using Org.BouncyCastle.Asn1.Sec;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Utilities;

namespace Firebase.Cloud.Messaging.Engine
{
    public static class Cryptographer
    {
        private static readonly SecureRandom Random = new SecureRandom();

        /// <summary>
        /// Makes a P-256 key pair (65-byte uncompressed public key, 32-byte private key) and a
        /// 16-byte random auth secret.
        /// </summary>
        public static CryptoKeys CreateKeys()
        {
            var generator = new ECKeyPairGenerator();
            generator.Init(new ECKeyGenerationParameters(SecObjectIdentifiers.SecP256r1, Random));
            AsymmetricCipherKeyPair pair = generator.GenerateKeyPair();

            // Uncompressed point encoding is one 0x04 prefix byte followed by the 32-byte X and Y,
            // which gives 65 bytes.
            byte[] publicKey = ((ECPublicKeyParameters)pair.Public).Q.GetEncoded(false);
            // Pads D with leading zeros to 32 bytes, so a small private scalar still yields a
            // fixed-length key.
            byte[] privateKey = BigIntegers.AsUnsignedByteArray(32, ((ECPrivateKeyParameters)pair.Private).D);
            byte[] authSecret = new byte[16];
            Random.NextBytes(authSecret);
            return new CryptoKeys(publicKey, privateKey, authSecret);
        }
    }
}
