/*
 * Signs release documents with Ed25519 and checks signatures against a list of trusted public
 * keys. Keys travel as base64 strings of 32 bytes. Sign emits an indented JSON
 * ReleaseSignatureFile naming the algorithm, a short key id and the base64 signature. Verify
 * parses that JSON, finds the trusted key whose id matches and checks the signature over the same
 * document bytes.
 */
using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Org.BouncyCastle.Security;
using System.Collections.Generic;
using Org.BouncyCastle.Crypto;
using System.Security.Cryptography;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Crypto.Parameters;

namespace forever.RuntimeSupport;

/// <summary>
/// The keys whose releases a client accepts without being asked.
/// </summary>
public static class ReleaseTrust
{
    /// <summary>
    /// Each entry is a base64 32-byte public key, and Verify skips any entry that IsKey rejects.
    /// </summary>
    public static readonly IReadOnlyList<string> PublicKeys = new[]
    {
        "aiEzRndAk7Ynz7HIV9sKrK5MEDP/NkDhBjnb2Dn1i7E=",
    };
}

public sealed class ReleaseSignatureFile
{
    public const string Ed25519 = "Ed25519";
    /// <summary>
    /// Required.Always makes deserialization throw when a property is absent, and Verify reports
    /// that as an invalid signature file.
    /// </summary>
    [JsonProperty(Required = Required.Always)] public string Algorithm { get; set; } = Ed25519;
    [JsonProperty(Required = Required.Always)] public string KeyId { get; set; } = "";
    [JsonProperty(Required = Required.Always)] public string Signature { get; set; } = "";
}

public static class ReleaseSignature
{
    public const string Suffix = ".sig";
    public const int KeySize = 32;

    public static void GenerateKey(out string privateKey, out string publicKey)
    {
        // Both outputs are base64 of 32 bytes, the form Decode expects.
        var key = new Ed25519PrivateKeyParameters(new SecureRandom());
        privateKey = Convert.ToBase64String(key.GetEncoded());
        publicKey = Convert.ToBase64String(key.GeneratePublicKey().GetEncoded());
    }

    public static string PublicKeyOf(string privateKey)
        => Convert.ToBase64String(new Ed25519PrivateKeyParameters(Decode(privateKey), 0).GeneratePublicKey().GetEncoded());

    /// The key need not be secret: it only tells the client which published
    /// keys the signature claims to be made with.
    public static string KeyId(string publicKey)
    {
        using var hash = SHA256.Create();
        // The id is the first 8 bytes of the SHA-256 of the decoded key, written as 16 lowercase
        // hex characters. Decode throws InvalidDataException for a key that is not 32 bytes.
        return BitConverter.ToString(hash.ComputeHash(Decode(publicKey)), 0, 8).Replace("-", "").ToLowerInvariant();
    }

    public static string Sign(byte[] document, string privateKey)
    {
        var signer = new Ed25519Signer();
        // Signs the raw document bytes. A malformed private key throws here instead of returning
        // an error.
        signer.Init(true, new Ed25519PrivateKeyParameters(Decode(privateKey), 0));
        signer.BlockUpdate(document, 0, document.Length);
        return JsonConvert.SerializeObject(new ReleaseSignatureFile
        {
            KeyId = KeyId(PublicKeyOf(privateKey)),
            Signature = Convert.ToBase64String(signer.GenerateSignature()),
        }, Formatting.Indented);
    }

    public static bool Verify(byte[] document, string signatureJson, out string error)
        => Verify(document, signatureJson, ReleaseTrust.PublicKeys, out error);

    public static bool Verify(byte[] document, string signatureJson, IEnumerable<string> trustedKeys, out string error)
    {
        error = "";
        if (string.IsNullOrWhiteSpace(signatureJson))
        {
            error = "signature missing";
            return false;
        }
        ReleaseSignatureFile signature;
        byte[] value;
        try
        {
            signature = JsonConvert.DeserializeObject<ReleaseSignatureFile>(signatureJson);
            if (signature == null || signature.Algorithm != ReleaseSignatureFile.Ed25519)
            {
                error = "unsupported signature algorithm";
                return false;
            }
            value = Convert.FromBase64String(signature.Signature);
        }
        catch (Exception exception) when (exception is JsonException || exception is FormatException)
        {
            error = "invalid signature file";
            return false;
        }
        // Ed25519 signatures are 64 bytes, so other lengths are rejected before any key is tried.
        if (value.Length != 64)
        {
            error = "invalid signature length";
            return false;
        }
        // Only the first trusted key whose id matches decides. A failed check returns false
        // without trying later keys with the same id.
        foreach (var candidate in trustedKeys.Where(IsKey))
        {
            if (KeyId(candidate) != signature.KeyId) continue;
            var verifier = new Ed25519Signer();
            verifier.Init(false, new Ed25519PublicKeyParameters(Decode(candidate), 0));
            verifier.BlockUpdate(document, 0, document.Length);
            if (verifier.VerifySignature(value))
                return true;
            error = "signature does not match the document";
            return false;
        }
        // Reached when no valid trusted key has the named id, including when the list is empty.
        error = "signed by an untrusted key (" + signature.KeyId + ")";
        return false;
    }

    public static bool IsKey(string value)
    {
        try { return value != null && Convert.FromBase64String(value).Length == KeySize; }
        catch (FormatException) { return false; }
    }

    private static byte[] Decode(string key)
    {
        var bytes = Convert.FromBase64String(key);
        if (bytes.Length != KeySize) throw new InvalidDataException("Ed25519 keys have 32 bytes.");
        return bytes;
    }
}
