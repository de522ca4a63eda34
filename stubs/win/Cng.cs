// Stand-in for CngKey, CngKeyBlobFormat and ECDsaCng of System.Security.Cryptography, compiled
// only off Windows: Mono has no CNG (CngKey.Import throws). It imports an ECC P-256 public blob
// (ECS1, 32-byte X and Y) and verifies ECDSA signatures (r||s) over the data's SHA-256 with the
// BouncyCastle.Cryptography package.
using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using BigInteger = Org.BouncyCastle.Math.BigInteger;

namespace System.Security.Cryptography {
    public sealed class CngKeyBlobFormat {
        public static CngKeyBlobFormat EccPublicBlob { get; } = new CngKeyBlobFormat();
    }

    public sealed class CngKey : IDisposable {
        internal ECPublicKeyParameters Public;
        public static CngKey Import(byte[] keyBlob, CngKeyBlobFormat format) {
            // BCRYPT_ECCKEY_BLOB: magic ECS1 (P-256 public), key length 32, then X and Y.
            if (format != CngKeyBlobFormat.EccPublicBlob || keyBlob == null || keyBlob.Length != 72
                || BitConverter.ToInt32(keyBlob, 0) != 0x31534345 || BitConverter.ToInt32(keyBlob, 4) != 32) throw new CryptographicException("The parameter is incorrect.");
            var curve = ECNamedCurveTable.GetByName("P-256");
            var point = curve.Curve.CreatePoint(new BigInteger(1, keyBlob, 8, 32), new BigInteger(1, keyBlob, 40, 32));
            return new CngKey { Public = new ECPublicKeyParameters(point, new ECDomainParameters(curve)) };
        }
        public void Dispose() { }
    }

    public sealed class ECDsaCng : IDisposable {
        readonly CngKey key;
        public ECDsaCng(CngKey key) { this.key = key; }
        public CngAlgorithm HashAlgorithm { get; set; } = CngAlgorithm.Sha256;
        public bool VerifyData(byte[] data, byte[] signature) {
            if (HashAlgorithm != CngAlgorithm.Sha256) throw new NotSupportedException();
            if (signature == null || signature.Length != 64) return false;
            byte[] hash;
            using (var sha = SHA256.Create()) hash = sha.ComputeHash(data);
            var verifier = new ECDsaSigner();
            verifier.Init(false, key.Public);
            return verifier.VerifySignature(hash, new BigInteger(1, signature, 0, 32), new BigInteger(1, signature, 32, 32));
        }
        public void Dispose() { }
    }
}
