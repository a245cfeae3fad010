using System;
using System.Security.Cryptography;

namespace ObvoRio.Updates
{
    /// <summary>
    /// ECDSA P-256 / SHA-256 verification for the <c>ltv-signed/1</c>
    /// envelopes.
    /// </summary>
    /// <remarks>
    /// Public keys travel as the 91-byte SubjectPublicKeyInfo DER, which is
    /// PEM ("BEGIN/END PUBLIC KEY") base64-decoded — the same bytes, so the
    /// formats agree on a single key shape. Raw SPKI is enough for
    /// .NET Standard 2.0.
    /// Signatures arrive raw as r||s (64 bytes, the JOSE form).
    /// </remarks>
    public static class EcdsaP256
    {
        public const int SpkiLength = 91;
        public const int SignatureLength = 64;
        private const int CoordinateLength = 32;

        /// <summary>
        /// "SEQUENCE { AlgorithmIdentifier { ecPublicKey, prime256v1 },
        /// BIT STRING 00 04" — the fixed DER prefix of an uncompressed P-256
        /// SPKI. A key's header must match this byte for byte before
        /// the public point is taken.
        /// </summary>
        private static readonly byte[] SpkiPrefix =
        {
            0x30, 0x59, 0x30, 0x13, 0x06, 0x07, 0x2A, 0x86, 0x48, 0xCE, 0x3D,
            0x02, 0x01, 0x06, 0x08, 0x2A, 0x86, 0x48, 0xCE, 0x3D, 0x03, 0x01,
            0x07, 0x03, 0x42, 0x00, 0x04
        };

        /// <summary>Whether <paramref name="data"/> with raw r||s
        /// <paramref name="signature"/> verifies against an SPKI key.
        /// Malformed keys yield false, never a throw.</summary>
        public static bool Verify(byte[] spki, byte[] data, byte[] signature)
        {
            if (spki == null || data == null || signature == null) return false;
            if (spki.Length != SpkiLength || signature.Length != SignatureLength) return false;
            for (var i = 0; i < SpkiPrefix.Length; i++)
            {
                if (spki[i] != SpkiPrefix[i]) return false;
            }

            var parameters = new ECParameters
            {
                Curve = ECCurve.NamedCurves.nistP256,
                Q = new ECPoint
                {
                    X = Slice(spki, SpkiPrefix.Length, CoordinateLength),
                    Y = Slice(spki, SpkiPrefix.Length + CoordinateLength, CoordinateLength)
                }
            };

            try
            {
                using (var ecdsa = ECDsa.Create(parameters))
                {
                    return ecdsa.VerifyData(data, signature, HashAlgorithmName.SHA256);
                }
            }
            catch (CryptographicException)
            {
                // Point not on the curve and similar: unverifiable.
                return false;
            }
        }

        /// <summary>Builds the 91-byte SPKI DER from the public point
        /// coordinates.</summary>
        public static byte[] BuildSpki(byte[] x, byte[] y)
        {
            if (x == null || y == null || x.Length != CoordinateLength || y.Length != CoordinateLength)
            {
                throw new ArgumentException("P-256 coordinates must be 32 bytes each.");
            }
            var result = new byte[SpkiLength];
            Buffer.BlockCopy(SpkiPrefix, 0, result, 0, SpkiPrefix.Length);
            Buffer.BlockCopy(x, 0, result, SpkiPrefix.Length, CoordinateLength);
            Buffer.BlockCopy(y, 0, result, SpkiPrefix.Length + CoordinateLength, CoordinateLength);
            return result;
        }

        private static byte[] Slice(byte[] source, int offset, int count)
        {
            var result = new byte[count];
            Buffer.BlockCopy(source, offset, result, 0, count);
            return result;
        }
    }
}
