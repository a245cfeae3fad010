using System;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ObvoRio.Updates
{
    /// <summary>
    /// The integrity envelope for the registry documents: the policy and
    /// (through <see cref="SignedWebSource"/>) the release feed.
    ///
    /// The signed message binds <c>product</c>, <c>channel</c> and <c>kind</c>
    /// as well as the payload, so a document signed for one channel or kind is
    /// never valid for another, and a signed policy cannot be replayed as a
    /// feed:
    /// <c>"ltv-signed/1|" product "|" channel "|" kind "|" payload</c>, compared
    /// byte for byte. The signature covers the decoded payload bytes exactly as
    /// the sender serialized them, so there is nothing to canonicalize.
    /// </summary>
    public sealed class SignedEnvelope
    {
        public const string FormatV1 = "ltv-signed/1";

        [JsonProperty("format")]
        public string Format { get; set; } = FormatV1;

        [JsonProperty("keyId")]
        public string KeyId { get; set; } = "";

        /// <summary>The signed document serialized by the sender, base64 —
        /// the decoded bytes are what the signature covers.</summary>
        [JsonProperty("payload")]
        public string Payload { get; set; } = "";

        /// <summary>Raw ECDSA r||s (64 bytes, JOSE form) over
        /// <see cref="SignedMessage"/>, base64.</summary>
        [JsonProperty("signature")]
        public string Signature { get; set; } = "";

        /// <summary>The exact bytes that are signed.</summary>
        public static byte[] SignedMessage(string product, string channel, string kind, byte[] payload)
        {
            RequireName(product, nameof(product));
            RequireName(channel, nameof(channel));
            if (kind != "feed" && kind != "policy")
                throw new ArgumentException("Unknown envelope kind.", nameof(kind));
            if (payload == null) throw new ArgumentNullException(nameof(payload));

            var header = Encoding.UTF8.GetBytes(FormatV1 + "|" + product + "|" + channel + "|" + kind + "|");
            var message = new byte[header.Length + payload.Length];
            Buffer.BlockCopy(header, 0, message, 0, header.Length);
            Buffer.BlockCopy(payload, 0, message, header.Length, payload.Length);
            return message;
        }

        /// <summary>
        /// Verifies and unwraps a signed JSON document, returning the inner
        /// payload's raw bytes — exactly the serialized bytes the issuer
        /// signed. Rejects unknown keys and any signature mismatch (wrong
        /// product, channel, kind, payload or swapped key).
        /// </summary>
        public static byte[] Open(
            byte[] envelopeJson, string product, string channel, string kind, TrustedKeys keys)
        {
            if (envelopeJson == null || envelopeJson.Length == 0)
                throw new UpdateTrustException("The signed document is empty.");
            if (keys == null) throw new ArgumentNullException(nameof(keys));

            SignedEnvelope envelope;
            try
            {
                envelope = JsonConvert.DeserializeObject<SignedEnvelope>(Encoding.UTF8.GetString(envelopeJson));
            }
            catch (JsonException ex)
            {
                throw new UpdateTrustException("The signed document is not valid JSON.", ex);
            }
            if (envelope == null || envelope.Format != FormatV1)
                throw new UpdateTrustException("Unsupported signed document format.");
            if (!keys.TryGet(envelope.KeyId, out var spki))
                throw new UpdateTrustException("The document is signed with an unknown key '" + envelope.KeyId + "'.");

            byte[] payload;
            byte[] signature;
            try
            {
                payload = Convert.FromBase64String(envelope.Payload ?? "");
                signature = Convert.FromBase64String(envelope.Signature ?? "");
            }
            catch (FormatException ex)
            {
                throw new UpdateTrustException("The signed document is not valid base64.", ex);
            }

            if (!EcdsaP256.Verify(spki, SignedMessage(product, channel, kind, payload), signature))
                throw new UpdateTrustException(
                    "The " + kind + " signature for " + product + "/" + channel + " is not valid.");

            return payload;
        }

        private static void RequireName(string value, string name)
        {
            if (value == null || !NamePart.IsMatch(value))
                throw new ArgumentException("Product and channel names are lowercase letters, digits and '-'.", name);
        }

        private static readonly System.Text.RegularExpressions.Regex NamePart =
            new System.Text.RegularExpressions.Regex(
                "^[a-z0-9][a-z0-9-]{0,63}$", System.Text.RegularExpressions.RegexOptions.CultureInvariant);
    }
}
