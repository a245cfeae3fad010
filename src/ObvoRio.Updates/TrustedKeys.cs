using System;
using System.Collections.Generic;

namespace ObvoRio.Updates
{
    /// <summary>
    /// A set of release-signing public keys, addressed by key id, in the
    /// normative <c>ltv-signed/1</c> form: raw ECDSA P-256 SubjectPublicKeyInfo
    /// DER (91 bytes, uncompressed point — <see cref="EcdsaP256.SpkiLength"/>).
    /// The PEM text ("BEGIN/END PUBLIC KEY") is the same bytes base64-wrapped,
    /// so the two formats agree on a single key shape.
    /// </summary>
    public sealed class TrustedKeys
    {
        private readonly Dictionary<string, byte[]> _keys =
            new Dictionary<string, byte[]>(StringComparer.Ordinal);

        /// <param name="keys">Key id → base64 of the SPKI DER bytes.</param>
        public static TrustedKeys FromBase64(params KeyValuePair<string, string>[] keys)
        {
            var trusted = new TrustedKeys();
            foreach (var pair in keys)
            {
                var der = Convert.FromBase64String(pair.Value);
                if (der.Length != EcdsaP256.SpkiLength)
                    throw new ArgumentException(
                        "Key '" + pair.Key + "' is not a P-256 public key.");
                trusted._keys[pair.Key] = der;
            }
            return trusted;
        }

        public bool TryGet(string keyId, out byte[] spki)
        {
            if (keyId != null && _keys.TryGetValue(keyId, out var key))
            {
                spki = key;
                return true;
            }
            spki = Array.Empty<byte>();
            return false;
        }
    }
}
