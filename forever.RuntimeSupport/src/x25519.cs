/*
 * Manages a long-term X25519 identity: it loads or creates a 32-byte private key stored as Base64,
 * derives the public key and a short key id, and computes shared secrets with peers. PrivateFile
 * writes files by creating a temporary sibling, restricting its permissions off Windows, writing
 * the text and moving it into place. The identity key file and the KnownServers store both go
 * through it.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using Org.BouncyCastle.Crypto.Agreement;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;

namespace forever.RuntimeSupport;

public sealed class IdentityKey
{
    public const int KeySize = 32;
    private readonly byte[] privateKey;

    private IdentityKey(byte[] privateKey)
    {
        this.privateKey = privateKey;
        // The public key is computed once here, and PublicKeyBase64 and KeyId are derived from it
        // on each access.
        PublicKey = new X25519PrivateKeyParameters(privateKey, 0)
            .GeneratePublicKey().GetEncoded();
    }

    public byte[] PublicKey { get; }
    public string PublicKeyBase64 => Convert.ToBase64String(PublicKey);
    public string KeyId => KeyIdOf(PublicKey);

    public static IdentityKey Generate()
    {
        var key = new byte[KeySize];
        new X25519PrivateKeyParameters(new SecureRandom()).Encode(key, 0);
        return new IdentityKey(key);
    }

    public static IdentityKey FromPrivateKey(byte[] privateKey)
    {
        if (privateKey == null || privateKey.Length != KeySize)
            throw new ArgumentException("X25519 private key must be 32 bytes.");
        // The copy keeps later changes to the caller's array from altering the stored key.
        return new IdentityKey((byte[])privateKey.Clone());
    }

    public static IdentityKey LoadOrCreate(string path)
    {
        if (File.Exists(path))
        {
            byte[] key;
            // Trim removes the newline written below. Non-Base64 content raises
            // InvalidDataException naming the path, and a decoded length other than 32 raises
            // ArgumentException in FromPrivateKey.
            try { key = Convert.FromBase64String(File.ReadAllText(path).Trim()); }
            catch (FormatException) { throw new InvalidDataException("Identity key file is damaged: " + path); }
            return FromPrivateKey(key);
        }
        var created = Generate();
        // With overwrite false, an existing file makes the move fail with IOException. The catch
        // then loads that file, so both racing processes end with the same key.
        try { PrivateFile.WriteAllText(path, Convert.ToBase64String(created.privateKey) + "\n", overwrite: false); }
        catch (IOException) when (File.Exists(path))
        {
            // Two local processes can race on first launch. Prefer the atomically
            // published key rather than replacing it and changing our public key.
            return LoadOrCreate(path);
        }
        return created;
    }

    public byte[] Agree(byte[] peerPublicKey)
    {
        if (peerPublicKey == null || peerPublicKey.Length != KeySize)
            throw new ArgumentException("X25519 public key must be 32 bytes.");
        var agreement = new X25519Agreement();
        agreement.Init(new X25519PrivateKeyParameters(privateKey, 0));
        var shared = new byte[agreement.AgreementSize];
        agreement.CalculateAgreement(new X25519PublicKeyParameters(peerPublicKey, 0), shared, 0);
        bool zero = true;
        foreach (byte value in shared) zero &= value == 0;
        // An all-zero shared secret is rejected with an exception instead of being returned for
        // key derivation.
        if (zero)
            throw new CryptographicException("Invalid X25519 peer key.");
        return shared;
    }

    public static string KeyIdOf(byte[] publicKey)
    {
        var digest = new Sha3Digest(256);
        digest.BlockUpdate(publicKey, 0, publicKey.Length);
        var hash = new byte[32];
        digest.DoFinal(hash, 0);
        var text = new StringBuilder(16);
        // The id is the first 8 bytes of the SHA3-256 digest as 16 lowercase hex characters.
        for (int i = 0; i < 8; i++)
            text.Append(hash[i].ToString("x2"));
        return text.ToString();
    }
}

public static class PrivateFile
{
    [System.Runtime.InteropServices.DllImport("libc", SetLastError = true)]
    private static extern int chmod(string path, int mode);

    public static void WriteAllText(string path, string content, bool overwrite = true)
    {
        string full = Path.GetFullPath(path);
        string directory = Path.GetDirectoryName(full);
        if (!string.IsNullOrEmpty(directory))
        {
            bool created = !Directory.Exists(directory);
            Directory.CreateDirectory(directory);
            // Only a directory this call created is restricted; 448 is octal 0700. Existing
            // directories keep their permissions.
            if (created) Restrict(directory, 448); // 0700
        }
        string temporary = full + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.Create(temporary).Dispose();
            // Permissions (384 is octal 0600) are set while the file is still empty, before the
            // content is written.
            Restrict(temporary, 384); // 0600 on Unix
            File.WriteAllText(temporary, content, new UTF8Encoding(false));
            // With overwrite set, the old file is deleted before the move. Otherwise an existing
            // target makes the move throw, and the finally block removes the leftover temporary
            // file.
            if (overwrite && File.Exists(full)) File.Delete(full);
            File.Move(temporary, full);
        }
        finally
        {
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }

    public static void Restrict(string path, int mode)
    {
        // chmod's return value is ignored, and a missing libc or chmod entry point is swallowed,
        // so restriction can silently not happen.
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows)) return;
        // Portable .NET does not expose POSIX permissions. Don't crash if a host
        // lacks libc or its chmod entry point.
        try { chmod(path, mode); } catch (DllNotFoundException) { } catch (EntryPointNotFoundException) { }
    }
}
