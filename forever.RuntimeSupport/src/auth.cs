/*
 * Provides the cryptographic helpers for login. LoginCrypto makes random challenges, derives
 * 32-byte per-direction keys with HKDF over SHA3-256, and seals or opens ChaCha20-Poly1305
 * messages laid out as nonce, then ciphertext and tag. PasswordHasher produces and checks Argon2id
 * strings with unpadded Base64 salt and hash, and reports password length problems as LoginResult
 * codes. AccountNames enforces ASCII name rules and gives a lowercase comparison key.
 */
using System;
using System.Text;
using Newtonsoft.Json;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;

namespace forever.RuntimeSupport;

public static class LoginCrypto
{
    public const int NonceSize = 12;
    public const int ChallengeSize = 32;
    /// <summary>
    /// These labels go into the HKDF info, so the client-to-server and server-to-client keys differ
    /// even when the shared secret and challenge are the same.
    /// </summary>
    public const string ClientToServer = "forever-login-c2s-v1";
    public const string ServerToClient = "forever-login-s2c-v1";

    public static byte[] NewChallenge() => RandomBytes(ChallengeSize);

    public static byte[] RandomBytes(int count)
    {
        var bytes = new byte[count];
        new SecureRandom().NextBytes(bytes);
        return bytes;
    }

    /// <summary>
    /// The info is the UTF-8 label, then the client key, then the server key, and the challenge
    /// serves as the HKDF salt. Both ends must pass the keys in the same order to get the same
    /// 32-byte result, whose length reuses ChallengeSize.
    /// </summary>
    public static byte[] DeriveKey(
        byte[] sharedSecret, byte[] challenge, string direction,
        byte[] clientPublicKey, byte[] serverPublicKey)
    {
        var label = Encoding.UTF8.GetBytes(direction);
        var info = new byte[label.Length + clientPublicKey.Length + serverPublicKey.Length];
        Buffer.BlockCopy(label, 0, info, 0, label.Length);
        Buffer.BlockCopy(clientPublicKey, 0, info, label.Length, clientPublicKey.Length);
        Buffer.BlockCopy(serverPublicKey, 0, info, label.Length + clientPublicKey.Length, serverPublicKey.Length);
        var generator = new HkdfBytesGenerator(new Sha3Digest(256));
        generator.Init(new HkdfParameters(sharedSecret, challenge, info));
        var key = new byte[ChallengeSize];
        generator.GenerateBytes(key, 0, key.Length);
        return key;
    }

    public static byte[] Seal(byte[] key, byte[] associatedData, byte[] plaintext)
    {
        // A fresh 12-byte nonce is drawn per call and written in front of the ciphertext so Open
        // can read it back. The output is 12 bytes plus the plaintext length plus a 16-byte tag,
        // so a 5-byte plaintext yields 33 bytes.
        var nonce = RandomBytes(NonceSize);
        var cipher = new ChaCha20Poly1305();
        cipher.Init(true, new AeadParameters(new KeyParameter(key), 128, nonce, associatedData));
        var output = new byte[NonceSize + cipher.GetOutputSize(plaintext.Length)];
        Buffer.BlockCopy(nonce, 0, output, 0, NonceSize);
        int written = cipher.ProcessBytes(plaintext, 0, plaintext.Length, output, NonceSize);
        cipher.DoFinal(output, NonceSize + written);
        return output;
    }

    public static byte[] Open(byte[] key, byte[] associatedData, byte[] sealedMessage, int offset = 0)
    {
        int available = sealedMessage.Length - offset;
        // 12 + 16 is the nonce plus the tag; anything shorter can't hold them and yields null
        // instead of an exception. Offset lets the caller skip leading bytes of the buffer.
        if (available < 12 + 16) return null;
        var nonce = new byte[NonceSize];
        Buffer.BlockCopy(sealedMessage, offset, nonce, 0, NonceSize);
        var cipher = new ChaCha20Poly1305();
        cipher.Init(false, new AeadParameters(new KeyParameter(key), 128, nonce, associatedData));
        var plain = new byte[cipher.GetOutputSize(available - NonceSize)];
        try
        {
            int written = cipher.ProcessBytes(sealedMessage, offset + NonceSize, available - NonceSize, plain, 0);
            // A tag that doesn't verify (wrong key, different associated data or altered bytes)
            // throws InvalidCipherTextException, which is turned into null, so callers must test
            // for null.
            cipher.DoFinal(plain, written);
        }
        catch (InvalidCipherTextException) { return null; }
        return plain;
    }
}

/// <summary>Argon2id password hasher and verifier with PHC metadata.</summary>
public static class PasswordHasher
{
    public const int MemoryKiB = 19_456;       // OWASP password-storage minimum
    public const int Iterations = 2;
    public const int Parallelism = 1;
    public const int SaltSize = 16;
    public const int HashSize = 32;
    public const int MinLength = 8;
    public const int MaxLength = 128;

    public static string Hash(string password)
    {
        return Hash(password, LoginCrypto.RandomBytes(SaltSize), MemoryKiB, Iterations, Parallelism);
    }

    /// <summary>
    /// With the defaults this yields "$argon2id$v=19$m=19456,t=2,p=1$" followed by the salt and the
    /// hash, which Verify later splits on '$' into six parts.
    /// </summary>
    public static string Hash(string password, byte[] salt, int memoryKiB, int iterations, int parallelism)
    {
        var hash = Compute(password, salt, memoryKiB, iterations, parallelism, HashSize);
        return "$argon2id$v=19$m=" + memoryKiB + ",t=" + iterations + ",p=" + parallelism +
            "$" + B64(salt) + "$" + B64(hash);
    }

    public static bool Verify(string password, string encoded)
    {
        if (string.IsNullOrEmpty(encoded)) return false;
        var parts = encoded.Split('$');
        if (parts.Length != 6 || parts[1] != "argon2id" || parts[2] != "v=19")
            return false;
        int memory = 0, iterations = 0, parallelism = 0;
        // Unknown names are ignored, and a missing m, t or p stays 0, which the range check below
        // then rejects.
        foreach (var item in parts[3].Split(','))
        {
            var kv = item.Split('=');
            if (kv.Length != 2 || !int.TryParse(kv[1], out int value)) return false;
            if (kv[0] == "m") memory = value;
            else if (kv[0] == "t") iterations = value;
            else if (kv[0] == "p") parallelism = value;
        }
        if (memory < 8 || memory > 1_048_576 || iterations < 1 || iterations > 16 ||
            parallelism < 1 || parallelism > 8)
            return false; // malicious DB must not force unbounded CPU/memory
        byte[] salt, expected;
        try { salt = FromB64(parts[4]); expected = FromB64(parts[5]); }
        catch (FormatException) { return false; }
        // The hash length comes from the stored string, so Compute is asked for exactly that many
        // bytes and the comparison lines up.
        if (salt.Length < 8 || expected.Length < 16 || expected.Length > 64) return false;
        return FixedTimeEquals(Compute(password, salt, memory, iterations, parallelism, expected.Length), expected);
    }

    public static string ValidatePassword(string password)
    {
        // Returns null when the password is acceptable. Lengths count UTF-16 characters, not
        // bytes.
        if (password.Length < MinLength) return LoginResult.PasswordTooShort;
        if (password.Length > MaxLength) return LoginResult.PasswordTooLong;
        return null;
    }

    private static byte[] Compute(
        string password, byte[] salt, int memoryKiB, int iterations, int parallelism, int size)
    {
        var parameters = new Org.BouncyCastle.Crypto.Parameters.Argon2Parameters.Builder(
                Org.BouncyCastle.Crypto.Parameters.Argon2Parameters.Argon2id)
            .WithVersion(Org.BouncyCastle.Crypto.Parameters.Argon2Parameters.Version13)
            .WithSalt(salt)
            .WithMemoryAsKB(memoryKiB)
            .WithIterations(iterations)
            .WithParallelism(parallelism)
            .Build();
        var generator = new Argon2BytesGenerator();
        generator.Init(parameters);
        var output = new byte[size];
        generator.GenerateBytes(Encoding.UTF8.GetBytes(password), output);
        return output;
    }

    public static bool FixedTimeEquals(byte[] a, byte[] b)
    {
        if (a.Length != b.Length) return false;
        int diff = 0;
        // Differences are ORed over every byte instead of returning at the first mismatch; only
        // unequal lengths return early.
        for (int i = 0; i < a.Length; i++) diff |= a[i] ^ b[i];
        return diff == 0;
    }

    /// <summary>
    /// Padding is stripped, so a 16-byte salt becomes 22 characters instead of 24.
    /// </summary>
    private static string B64(byte[] bytes) => Convert.ToBase64String(bytes).TrimEnd('=');

    private static byte[] FromB64(string text)
    {
        // Restores the stripped padding: a 22-character salt gets (4 - 22 % 4) % 4 = 2 '='
        // characters.
        int pad = (4 - text.Length % 4) % 4;
        return Convert.FromBase64String(text + new string('=', pad));
    }
}

/// <summary>Account name validation shared by both ends.</summary>
public static class AccountNames
{
    public const int MinLength = 3;
    public const int MaxLength = 24;

    public static bool IsValid(string name)
    {
        if (name == null || name.Length < MinLength || name.Length > MaxLength) return false;
        foreach (char c in name)
            if (c >= 128 || (!char.IsLetterOrDigit(c) && c != '_' && c != '-')) return false;
        return true;
    }

    /// <summary>Case-insensitive collision key while preserving the display case.</summary>
    public static string Key(string name) => name.ToLowerInvariant();
}
