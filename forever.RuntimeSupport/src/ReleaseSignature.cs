/*
 * Ed25519 release signing and checking, with keys passed around as Base64 text of exactly 32 raw
 * bytes. A key id is the first 8 bytes of the SHA-256 hash of a public key, written as 16
 * lowercase hex characters. Sign embeds that id with the signature in a small JSON file. Verify
 * uses the id to pick one trusted key before checking the signature. Every rejection returns false
 * and sets a short reason in error instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Newtonsoft.Json;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;

namespace forever.RuntimeSupport {
    /// <summary>
    /// Ed25519 release provenance with short embedded key identifiers.
    /// </summary>
    public static class ReleaseSignature {
        public const string Suffix = ".sig";
        public const int KeySize = 32;

        public static void GenerateKey(out string privateKey, out string publicKey) {
            var key = new Ed25519PrivateKeyParameters(new SecureRandom());
            privateKey = Convert.ToBase64String(key.GetEncoded());
            publicKey = Convert.ToBase64String(key.GeneratePublicKey().GetEncoded());
        }

        public static string PublicKeyOf(string privateKey) {
            // Decode rejects anything that is not exactly 32 bytes, so the key constructor always
            // gets a full key starting at offset 0.
            var key = new Ed25519PrivateKeyParameters(Decode(privateKey), 0);
            return Convert.ToBase64String(key.GeneratePublicKey().GetEncoded());
        }

        /// <summary>
        /// BitConverter.ToString over 8 bytes gives 23 characters such as "AB-CD-…"; removing the
        /// dashes leaves 16 hex digits, which are then lowercased.
        /// </summary>
        public static string KeyId(string publicKey) {
            using (var hash = SHA256.Create())
                return BitConverter.ToString(hash.ComputeHash(Decode(publicKey)), 0, 8)
                    .Replace("-", "")
                    .ToLowerInvariant();
        }

        /// <summary>
        /// Detached provenance for the exact manifest bytes.
        /// </summary>
        public static string Sign(byte[] document, string privateKey) {
            // The signature covers exactly the bytes passed in, so a manifest that is
            // re-serialized or re-encoded afterwards no longer verifies.
            var parsedKey = new Ed25519PrivateKeyParameters(Decode(privateKey), 0);
            var signer = new Ed25519Signer();
            signer.Init(true, parsedKey);
            signer.BlockUpdate(document, 0, document.Length);
            // The key id is derived from the private key's own public half, so it matches KeyId of
            // the public key a verifier holds.
            var signed = new ReleaseSignatureFile {
                KeyId = KeyId(PublicKeyOf(privateKey)),
                Signature = Convert.ToBase64String(signer.GenerateSignature())
            };
            return JsonConvert.SerializeObject(signed, Formatting.Indented);
        }

        /// <summary>
        /// This overload checks only against ReleaseTrust.PublicKeys.
        /// </summary>
        public static bool Verify(byte[] document, string signatureJson, out string error) =>
            Verify(document, signatureJson, ReleaseTrust.PublicKeys, out error);

        /// <summary>
        /// Verify the detached Ed25519 provenance against the keys compiled
        /// into trusted, independently installed client/server code. Local
        /// update configuration never supplies a verification key.
        /// </summary>
        public static bool Verify(
            byte[] document,
            string signatureJson,
            IEnumerable<string> trustedKeys,
            out string error) {
            // On success error stays empty.
            error = "";
            if (string.IsNullOrWhiteSpace(signatureJson)) {
                error = "signature missing";
                return false;
            }
            ReleaseSignatureFile signature;
            byte[] encoded;
            try {
                signature = JsonConvert.DeserializeObject<ReleaseSignatureFile>(signatureJson);
                // Deserializing the text "null" yields a null object, which is rejected here along
                // with any algorithm other than ReleaseSignatureFile.Ed25519.
                if (signature == null || signature.Algorithm != ReleaseSignatureFile.Ed25519) {
                    error = "unsupported signature algorithm";
                    return false;
                }
                encoded = Convert.FromBase64String(signature.Signature);
            } catch (Exception ex) when (ex is JsonException || ex is FormatException) {
                error = "invalid signature file";
                return false;
            }
            // An Ed25519 signature is 64 bytes, so any other decoded length is rejected before a
            // key is tried.
            if (encoded.Length != 64) {
                error = "invalid signature length";
                return false;
            }

            // IsKey silently skips malformed trusted entries, which keeps Decode from throwing
            // inside the loop.
            foreach (var trustedKey in trustedKeys.Where(IsKey)) {
                // Only the first trusted key whose id matches is used: if its check fails, the
                // method returns false at once and does not try later keys.
                if (KeyId(trustedKey) != signature.KeyId) continue;
                var verifier = new Ed25519Signer();
                verifier.Init(false, new Ed25519PublicKeyParameters(Decode(trustedKey), 0));
                verifier.BlockUpdate(document, 0, document.Length);
                if (verifier.VerifySignature(encoded)) return true;
                error = "signature does not match the document";
                return false;
            }
            // Reached when no well-formed trusted key has the claimed id; the message repeats the
            // id taken from the file.
            error = "signed by an untrusted key (" + signature.KeyId + ")";
            return false;
        }

        /// <summary>
        /// Returns false for null, for text that is not Base64, and for Base64 that does not decode
        /// to exactly 32 bytes.
        /// </summary>
        public static bool IsKey(string value) {
            try {
                return value != null && Convert.FromBase64String(value).Length == KeySize;
            } catch (FormatException) {
                return false;
            }
        }

        /// <summary>
        /// Throws FormatException for text that is not Base64 and InvalidDataException for a wrong
        /// length.
        /// </summary>
        static byte[] Decode(string key) {
            var encoded = Convert.FromBase64String(key);
            if (encoded.Length != KeySize)
                throw new InvalidDataException("Ed25519 keys have 32 bytes.");
            return encoded;
        }
    }
}
