// Stand-in for the vendor SDK's crypto helpers (KeeperSecurity.Utils), built on BouncyCastle.
// AES v1 is CBC with a random IV in front; AES v2 is GCM with the nonce in front and the tag behind.
// RSA keys are PKCS#1 DER with OAEP padding; EC keys are P-256 (public: uncompressed point,
// private: the scalar) and EC encryption is ECDH with an ephemeral key, SHA-256 and AES v2.
using System;
using System.Linq;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Asn1.Sec;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Agreement;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Encodings;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Paddings;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Utilities;

namespace KeeperSecurity.Utils
{
    public static class CryptoUtils
    {
        private static readonly SecureRandom Rng = new SecureRandom();
        private static readonly X9ECParameters Curve = SecNamedCurves.GetByName("secp256r1");
        private static readonly ECDomainParameters EcDomain = new ECDomainParameters(Curve.Curve, Curve.G, Curve.N, Curve.H);

        public static byte[] GetRandomBytes(int length)
        {
            var bytes = new byte[length];
            Rng.NextBytes(bytes);
            return bytes;
        }

        public static string Base64UrlEncode(this byte[] data)
        {
            if (data == null) return null;
            return Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        public static byte[] Base64UrlDecode(string text)
        {
            if (text == null) return null;
            var s = text.Replace('-', '+').Replace('_', '/').Replace("=", "");
            return Convert.FromBase64String(s + new string('=', (4 - s.Length % 4) % 4));
        }

        public static byte[] GenerateEncryptionKey() => GetRandomBytes(32);

        public static string GenerateUid() => GetRandomBytes(16).Base64UrlEncode();

        public static byte[] EncryptAesV1(byte[] data, byte[] key)
        {
            var iv = GetRandomBytes(16);
            var cipher = new PaddedBufferedBlockCipher(new CbcBlockCipher(new AesEngine()), new Pkcs7Padding());
            cipher.Init(true, new ParametersWithIV(new KeyParameter(key), iv));
            return iv.Concat(cipher.DoFinal(data)).ToArray();
        }

        public static byte[] DecryptAesV1(byte[] data, byte[] key)
        {
            var cipher = new PaddedBufferedBlockCipher(new CbcBlockCipher(new AesEngine()), new Pkcs7Padding());
            cipher.Init(false, new ParametersWithIV(new KeyParameter(key), data, 0, 16));
            return cipher.DoFinal(data, 16, data.Length - 16);
        }

        public static byte[] EncryptAesV2(byte[] data, byte[] key, int nonceSize = 12)
        {
            var nonce = GetRandomBytes(nonceSize);
            var cipher = new GcmBlockCipher(new AesEngine());
            cipher.Init(true, new AeadParameters(new KeyParameter(key), 128, nonce));
            var output = new byte[cipher.GetOutputSize(data.Length)];
            var len = cipher.ProcessBytes(data, 0, data.Length, output, 0);
            cipher.DoFinal(output, len);
            return nonce.Concat(output).ToArray();
        }

        /// Throws InvalidCipherTextException when the key or the tag does not match.
        public static byte[] DecryptAesV2(byte[] data, byte[] key, int nonceSize = 12)
        {
            var cipher = new GcmBlockCipher(new AesEngine());
            cipher.Init(false, new AeadParameters(new KeyParameter(key), 128, data.Take(nonceSize).ToArray()));
            var output = new byte[cipher.GetOutputSize(data.Length - nonceSize)];
            var len = cipher.ProcessBytes(data, nonceSize, data.Length - nonceSize, output, 0);
            cipher.DoFinal(output, len);
            return output;
        }

        public static void GenerateRsaKey(out RsaPrivateCrtKeyParameters privateKey, out RsaKeyParameters publicKey)
        {
            var gen = new RsaKeyPairGenerator();
            gen.Init(new RsaKeyGenerationParameters(BigInteger.ValueOf(0x10001), Rng, 2048, 80));
            var pair = gen.GenerateKeyPair();
            privateKey = (RsaPrivateCrtKeyParameters)pair.Private;
            publicKey = (RsaKeyParameters)pair.Public;
        }

        public static RsaKeyParameters LoadRsaPublicKey(byte[] key)
        {
            var pub = RsaPublicKeyStructure.GetInstance(Asn1Object.FromByteArray(key));
            return new RsaKeyParameters(false, pub.Modulus, pub.PublicExponent);
        }

        public static RsaPrivateCrtKeyParameters LoadRsaPrivateKey(byte[] key)
        {
            var k = RsaPrivateKeyStructure.GetInstance(Asn1Object.FromByteArray(key));
            return new RsaPrivateCrtKeyParameters(k.Modulus, k.PublicExponent, k.PrivateExponent, k.Prime1, k.Prime2, k.Exponent1, k.Exponent2, k.Coefficient);
        }

        public static byte[] UnloadRsaPublicKey(RsaKeyParameters key) =>
            new RsaPublicKeyStructure(key.Modulus, key.Exponent).GetDerEncoded();

        public static byte[] UnloadRsaPrivateKey(RsaPrivateCrtKeyParameters key) =>
            new RsaPrivateKeyStructure(key.Modulus, key.PublicExponent, key.Exponent, key.P, key.Q, key.DP, key.DQ, key.QInv).GetDerEncoded();

        public static byte[] EncryptRsa(byte[] data, RsaKeyParameters publicKey)
        {
            var engine = new OaepEncoding(new RsaEngine());
            engine.Init(true, new ParametersWithRandom(publicKey, Rng));
            return engine.ProcessBlock(data, 0, data.Length);
        }

        public static byte[] DecryptRsa(byte[] data, RsaPrivateCrtKeyParameters privateKey)
        {
            var engine = new OaepEncoding(new RsaEngine());
            engine.Init(false, privateKey);
            return engine.ProcessBlock(data, 0, data.Length);
        }

        public static void GenerateEcKey(out ECPrivateKeyParameters privateKey, out ECPublicKeyParameters publicKey)
        {
            var gen = new ECKeyPairGenerator();
            gen.Init(new ECKeyGenerationParameters(EcDomain, Rng));
            var pair = gen.GenerateKeyPair();
            privateKey = (ECPrivateKeyParameters)pair.Private;
            publicKey = (ECPublicKeyParameters)pair.Public;
        }

        public static ECPublicKeyParameters LoadEcPublicKey(byte[] key) =>
            new ECPublicKeyParameters(Curve.Curve.DecodePoint(key), EcDomain);

        public static ECPrivateKeyParameters LoadEcPrivateKey(byte[] key) =>
            new ECPrivateKeyParameters(new BigInteger(1, key), EcDomain);

        public static byte[] UnloadEcPublicKey(ECPublicKeyParameters key) => key.Q.GetEncoded(false);

        public static byte[] UnloadEcPrivateKey(ECPrivateKeyParameters key) => key.D.ToByteArrayUnsigned();

        private static byte[] EcSharedKey(ECPrivateKeyParameters privateKey, ECPublicKeyParameters publicKey)
        {
            var agreement = new ECDHBasicAgreement();
            agreement.Init(privateKey);
            var secret = BigIntegers.AsUnsignedByteArray(agreement.GetFieldSize(), agreement.CalculateAgreement(publicKey));
            var digest = new Sha256Digest();
            var result = new byte[digest.GetDigestSize()];
            digest.BlockUpdate(secret, 0, secret.Length);
            digest.DoFinal(result, 0);
            return result;
        }

        public static byte[] EncryptEc(byte[] data, ECPublicKeyParameters publicKey)
        {
            GenerateEcKey(out var ephemeralPrivate, out var ephemeralPublic);
            var key = EcSharedKey(ephemeralPrivate, publicKey);
            return UnloadEcPublicKey(ephemeralPublic).Concat(EncryptAesV2(data, key)).ToArray();
        }

        public static byte[] DecryptEc(byte[] data, ECPrivateKeyParameters privateKey)
        {
            var ephemeralPublic = LoadEcPublicKey(data.Take(65).ToArray());
            var key = EcSharedKey(privateKey, ephemeralPublic);
            return DecryptAesV2(data.Skip(65).ToArray(), key);
        }
    }

    public static class DateTimeOffsetExtensions
    {
        public static DateTimeOffset FromUnixTimeMilliseconds(long milliseconds) =>
            DateTimeOffset.FromUnixTimeMilliseconds(milliseconds);
    }
}
