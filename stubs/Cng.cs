// Stand-in for Windows CNG (CngKey, ECDsaCng), which Mono on Linux does not implement.
// Only what EntitlementStore calls: import of an ECC public blob (ECS1, P-256) and an
// ECDSA P-256 check of a hash against a 64-byte r||s signature, done by BouncyCastle.
using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Math;

namespace System.Security.Cryptography
{
    internal sealed class CngKeyBlobFormat
    {
        public static readonly CngKeyBlobFormat EccPublicBlob = new CngKeyBlobFormat();
    }

    internal sealed class CngKey : IDisposable
    {
        internal readonly ECPublicKeyParameters PublicKey;

        private CngKey(ECPublicKeyParameters publicKey) { PublicKey = publicKey; }

        public static CngKey Import(byte[] blob, CngKeyBlobFormat format)
        {
            // Only a 72-byte P-256 public blob is accepted here. The real CngKey.Import also takes
            // P-384 and P-521 public blobs.
            if (format != CngKeyBlobFormat.EccPublicBlob || blob.Length != 72 || BitConverter.ToUInt32(blob, 0) != 0x31534345 || BitConverter.ToInt32(blob, 4) != 32)
                throw new CryptographicException("Unsupported key blob");
            X9ECParameters curve = ECNamedCurveTable.GetByName("P-256");
            byte[] point = new byte[65];
            point[0] = 0x04;
            Buffer.BlockCopy(blob, 8, point, 1, 64);
            ECDomainParameters domain = new ECDomainParameters(curve.Curve, curve.G, curve.N, curve.H);
            return new CngKey(new ECPublicKeyParameters(curve.Curve.DecodePoint(point), domain));
        }

        public void Dispose() { }
    }

    internal sealed class ECDsaCng : IDisposable
    {
        private readonly CngKey key;

        public ECDsaCng(CngKey key) { this.key = key; }

        public bool VerifyHash(byte[] hash, byte[] signature)
        {
            if (signature.Length != 64) return false;
            ECDsaSigner signer = new ECDsaSigner();
            signer.Init(false, key.PublicKey);
            return signer.VerifySignature(hash, new BigInteger(1, signature, 0, 32), new BigInteger(1, signature, 32, 32));
        }

        public void Dispose() { }
    }
}
