/*
 * Provides login support for both client and server. An X25519 identity key is stored in an
 * owner-only file, HKDF over SHA3-256 derives keys from it, and ChaCha20-Poly1305 seals a JSON
 * LoginRequest from client to server and a LoginResult back. Each derived key mixes in a direction
 * label, both public keys and the server's random challenge, so the two directions of one session
 * use different keys. Passwords are stored as self-describing Argon2id strings, server keys are
 * pinned per host and port on first use, and small static helpers validate account names, map view
 * sizes, movement tuning and moderation toggles. The client parses the server hello before
 * encoding a request, and the server keeps the same challenge and the client key returned by
 * DecodeRequest to encode its result.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math.EC.Rfc7748;
using Org.BouncyCastle.Security;

namespace forever.RuntimeSupport
{
    /// <summary>
    /// Holds a 32-byte X25519 private scalar. The constructor is private, so instances come only
    /// from Generate, FromPrivateKey or LoadOrCreate.
    /// </summary>
    public sealed class IdentityKey
    {
        public const int KeySize = 32;
        private readonly byte[] privateKey;

        private IdentityKey(byte[] privateKey)
        {
            this.privateKey = privateKey;
            // The public key is computed once here. The private array is kept by reference, which
            // is why FromPrivateKey clones the caller's array first.
            PublicKey = new X25519PrivateKeyParameters(privateKey, 0).GeneratePublicKey().GetEncoded();
        }

        public byte[] PublicKey { get; }
        public string PublicKeyBase64 { get { return Convert.ToBase64String(PublicKey); } }
        /// <summary>
        /// The first 8 bytes of the SHA3-256 digest of the public key, as 16 lowercase hex
        /// characters.
        /// </summary>
        public string KeyId { get { return KeyIdOf(PublicKey); } }

        public static IdentityKey Generate()
        {
            var privateKey = new byte[KeySize];
            // Writes a private scalar drawn from a fresh SecureRandom into the 32-byte buffer.
            new X25519PrivateKeyParameters(new SecureRandom()).Encode(privateKey, 0);
            return new IdentityKey(privateKey);
        }

        public static IdentityKey FromPrivateKey(byte[] privateKey)
        {
            if (privateKey == null || privateKey.Length != KeySize)
                throw new ArgumentException("X25519 private key must be 32 bytes.");
            // Cloning keeps later changes to the caller's array from altering this key.
            return new IdentityKey((byte[])privateKey.Clone());
        }

        /// <summary>
        /// An existing file must hold base64 text for exactly 32 bytes. Bad base64 becomes
        /// InvalidDataException, and a wrong length surfaces as FromPrivateKey's ArgumentException.
        /// With no file, a new key is generated and written.
        /// </summary>
        public static IdentityKey LoadOrCreate(string path)
        {
            if (File.Exists(path))
            {
                byte[] stored;
                try { stored = Convert.FromBase64String(File.ReadAllText(path).Trim()); }
                catch (FormatException) { throw new InvalidDataException("Identity key file is damaged: " + path); }
                return FromPrivateKey(stored);
            }

            var created = Generate();
            // With overwrite false, File.Move throws if another process created the file in the
            // meantime. The filter then reloads that file, so both processes end up with the same
            // key. The trailing newline is removed by Trim on read.
            try { PrivateFile.WriteAllText(path, Convert.ToBase64String(created.privateKey) + "\n", overwrite: false); }
            catch (IOException) when (File.Exists(path)) { return LoadOrCreate(path); }
            return created;
        }

        /// <summary>
        /// Returns the raw X25519 shared secret. A peer key of the wrong length throws
        /// ArgumentException, and a peer key yielding an all-zero result throws
        /// CryptographicException.
        /// </summary>
        public byte[] Agree(byte[] peerPublicKey)
        {
            if (peerPublicKey == null || peerPublicKey.Length != KeySize)
                throw new ArgumentException("X25519 public key must be 32 bytes.");
            var shared = new byte[KeySize];
            X25519.ScalarMult(privateKey, 0, peerPublicKey, 0, shared, 0);
            bool zero = true;
            // Accumulates over every byte without exiting early.
            foreach (var b in shared) zero &= b == 0;
            if (zero) throw new CryptographicException("Invalid X25519 peer key.");
            return shared;
        }

        /// <summary>
        /// Throws on a null key. For any input, the 32-byte digest is cut to its first 8 bytes,
        /// each printed as two hex digits.
        /// </summary>
        public static string KeyIdOf(byte[] publicKey)
        {
            var digest = new Sha3Digest(256);
            digest.BlockUpdate(publicKey, 0, publicKey.Length);
            var full = new byte[KeySize];
            digest.DoFinal(full, 0);
            var result = new StringBuilder(16);
            for (var i = 0; i < 8; i++) result.Append(full[i].ToString("x2"));
            return result.ToString();
        }
    }

    /// <summary>
    /// Writes files so content only ever lands in a file already restricted to its owner on
    /// non-Windows systems.
    /// </summary>
    public static class PrivateFile
    {
        public static void WriteAllText(string path, string content, bool overwrite = true)
        {
            // Resolving the absolute path first means the directory check and the temporary name
            // both refer to the real location.
            var full = Path.GetFullPath(path);
            var directory = Path.GetDirectoryName(full);
            if (!string.IsNullOrEmpty(directory))
            {
                var created = !Directory.Exists(directory);
                Directory.CreateDirectory(directory);
                // Only a directory created here is set to 448 (octal 0700). Existing directories
                // keep their permissions.
                if (created) Restrict(directory, 448);
            }

            // The temporary file sits next to the target, so the final File.Move stays within one
            // directory.
            var temporary = full + "." + Guid.NewGuid().ToString("N") + ".tmp";
            // The finally block deletes the temporary file when any step fails. After a successful
            // move it no longer exists, so nothing is deleted.
            try
            {
                // The stream is opened and closed at once, leaving an empty file whose mode can be
                // set before any content exists.
                using (var stream = File.Create(temporary)) { }
                // Credentials are never observable at the process's normal
                // umask: create an empty 0600 file, then write into it.
                Restrict(temporary, 384);
                File.WriteAllText(temporary, content, new UTF8Encoding(false));
                // When overwrite is false and the target exists, File.Move throws IOException.
                // LoadOrCreate relies on this.
                if (overwrite && File.Exists(full)) File.Delete(full);
                File.Move(temporary, full);
            }
            finally { if (File.Exists(temporary)) File.Delete(temporary); }
        }

        /// <summary>
        /// Does nothing on Windows. Missing libc or a missing chmod entry point is swallowed, so
        /// permissions stay as created.
        /// </summary>
        public static void Restrict(string path, int mode)
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows)) return;
            try { chmod(path, mode); }
            catch (DllNotFoundException) { }
            catch (EntryPointNotFoundException) { }
        }

        /// <summary>
        /// P/Invoke to libc chmod. Mode is the numeric permission mask, e.g. 384 is octal 0600.
        /// </summary>
        [DllImport("libc", SetLastError = true)]
        private static extern int chmod(string path, int mode);
    }

    /// <summary>
    /// Key derivation and authenticated encryption shared by both ends of the login exchange.
    /// </summary>
    public static class LoginCrypto
    {
        public const int NonceSize = 12;
        public const int ChallengeSize = 32;
        public const string ClientToServer = "forever-login-c2s-v1";
        public const string ServerToClient = "forever-login-s2c-v1";

        /// <summary>
        /// A 32-byte random challenge. It later serves as HKDF salt and as associated data.
        /// </summary>
        public static byte[] NewChallenge() { return RandomBytes(ChallengeSize); }

        public static byte[] RandomBytes(int count)
        {
            var bytes = new byte[count];
            new SecureRandom().NextBytes(bytes);
            return bytes;
        }

        /// <summary>
        /// The HKDF input key is the shared secret, the salt is the challenge, and info is the
        /// UTF-8 label followed by the client and then the server public key. With the 20-character
        /// c2s label, info is 20+32+32 = 84 bytes. Output is 32 bytes. Both ends must pass the keys
        /// in the same order.
        /// </summary>
        public static byte[] DeriveKey(byte[] sharedSecret, byte[] challenge, string direction, byte[] clientPublicKey, byte[] serverPublicKey)
        {
            var label = Encoding.UTF8.GetBytes(direction);
            var info = new byte[label.Length + clientPublicKey.Length + serverPublicKey.Length];
            Buffer.BlockCopy(label, 0, info, 0, label.Length);
            Buffer.BlockCopy(clientPublicKey, 0, info, label.Length, clientPublicKey.Length);
            Buffer.BlockCopy(serverPublicKey, 0, info, label.Length + clientPublicKey.Length, serverPublicKey.Length);
            var hkdf = new HkdfBytesGenerator(new Sha3Digest(256));
            hkdf.Init(new HkdfParameters(sharedSecret, challenge, info));
            var key = new byte[ChallengeSize];
            hkdf.GenerateBytes(key, 0, key.Length);
            return key;
        }

        /// <summary>
        /// Output layout is nonce (12) || ciphertext || tag (16), e.g. a 100-byte plaintext yields
        /// 12+100+16 = 128 bytes. A new random nonce is drawn on every call.
        /// </summary>
        public static byte[] Seal(byte[] key, byte[] associatedData, byte[] plaintext)
        {
            var nonce = RandomBytes(NonceSize);
            var cipher = new ChaCha20Poly1305();
            // 128 is the Poly1305 tag length in bits.
            cipher.Init(true, new AeadParameters(new KeyParameter(key), 128, nonce, associatedData));
            var output = new byte[NonceSize + cipher.GetOutputSize(plaintext.Length)];
            Buffer.BlockCopy(nonce, 0, output, 0, NonceSize);
            var length = cipher.ProcessBytes(plaintext, 0, plaintext.Length, output, NonceSize);
            cipher.DoFinal(output, NonceSize + length);
            return output;
        }

        /// <summary>
        /// Reads a Seal output starting at offset. It returns null instead of throwing when fewer
        /// than 28 bytes follow the offset or authentication fails.
        /// </summary>
        public static byte[] Open(byte[] key, byte[] associatedData, byte[] sealedMessage, int offset = 0)
        {
            var bodyLength = sealedMessage.Length - offset;
            if (bodyLength < NonceSize + 16) return null;
            var nonce = new byte[NonceSize];
            Buffer.BlockCopy(sealedMessage, offset, nonce, 0, NonceSize);
            var cipher = new ChaCha20Poly1305();
            cipher.Init(false, new AeadParameters(new KeyParameter(key), 128, nonce, associatedData));
            // In decrypt mode GetOutputSize subtracts the 16-byte tag, so output is exactly the
            // plaintext length.
            var output = new byte[cipher.GetOutputSize(bodyLength - NonceSize)];
            try
            {
                var length = cipher.ProcessBytes(sealedMessage, offset + NonceSize, bodyLength - NonceSize, output, 0);
                cipher.DoFinal(output, length);
            }
            catch (InvalidCipherTextException) { return null; }
            return output;
        }
    }

    // Password records contain their exact Argon2id parameters, so work factors
    // can be raised later without stranding accounts created by older releases.
    public static class PasswordHasher
    {
        /// <summary>
        /// Defaults for new hashes: 19456 KiB (19 MiB) of memory, 2 passes and 1 lane.
        /// </summary>
        public const int MemoryKiB = 19456;
        public const int Iterations = 2;
        public const int Parallelism = 1;
        public const int SaltSize = 16;
        public const int HashSize = 32;
        public const int MinLength = 8;
        public const int MaxLength = 128;

        public static string Hash(string password)
        {
            // A new 16-byte salt on every call, so hashing one password twice gives two different
            // strings.
            return Hash(password, LoginCrypto.RandomBytes(SaltSize), MemoryKiB, Iterations, Parallelism);
        }

        public static string Hash(string password, byte[] salt, int memoryKiB, int iterations, int parallelism)
        {
            var digest = Compute(password, salt, memoryKiB, iterations, parallelism, HashSize);
            // Produces "$argon2id$v=19$m=19456,t=2,p=1$salt$hash" with unpadded base64. Splitting
            // on '$' gives six fields, the first empty, as Verify expects.
            return "$argon2id$v=19$m=" + memoryKiB + ",t=" + iterations + ",p=" + parallelism +
                "$" + B64(salt) + "$" + B64(digest);
        }

        /// <summary>
        /// Every malformed record yields false rather than an exception. Parameter names other than
        /// m, t and p are ignored, and a missing one stays 0, which then fails the bounds check.
        /// </summary>
        public static bool Verify(string password, string encoded)
        {
            if (string.IsNullOrEmpty(encoded)) return false;
            var fields = encoded.Split('$');
            if (fields.Length != 6 || fields[1] != "argon2id" || fields[2] != "v=19") return false;
            int memory = 0;
            int iterations = 0;
            int parallelism = 0;
            foreach (var parameter in fields[3].Split(','))
            {
                var pair = parameter.Split('=');
                int value;
                // A parameter that is not exactly name=integer rejects the whole record.
                if (pair.Length != 2 || !int.TryParse(pair[1], out value)) return false;
                if (pair[0] == "m") memory = value;
                else if (pair[0] == "t") iterations = value;
                else if (pair[0] == "p") parallelism = value;
            }
            // Known Argon2 bounds; unknown memory/time settings never parameterize a login.
            if (memory < 8 || memory > 1048576 || iterations < 1 || iterations > 16 ||
                parallelism < 1 || parallelism > 8) return false;
            byte[] salt;
            byte[] expected;
            try { salt = FromB64(fields[4]); expected = FromB64(fields[5]); }
            catch (FormatException) { return false; }
            // Salt must be at least 8 bytes and the hash 16 to 64 bytes.
            if (salt.Length < 8 || expected.Length < 16 || expected.Length > 64) return false;
            // The hash is recomputed at the stored length with the stored parameters, so records
            // made with other sizes or work factors still verify.
            return FixedTimeEquals(Compute(password, salt, memory, iterations, parallelism, expected.Length), expected);
        }

        /// <summary>
        /// Returns a reason string equal to a LoginResult constant, or null when the length is 8 to
        /// 128 UTF-16 code units.
        /// </summary>
        public static string ValidatePassword(string password)
        {
            if (password.Length < MinLength) return "password_too_short";
            if (password.Length > MaxLength) return "password_too_long";
            return null;
        }

        /// <summary>
        /// Argon2id version 1.3 (the "v=19" tag) over the UTF-8 password bytes, with no secret or
        /// associated data.
        /// </summary>
        private static byte[] Compute(string password, byte[] salt, int memoryKiB, int iterations, int parallelism, int size)
        {
            var parameters = new Argon2Parameters.Builder(Argon2Parameters.Argon2id)
                .WithVersion(Argon2Parameters.Version13)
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

        /// <summary>
        /// Unequal lengths return at once. Otherwise the XOR of every byte pair is ORed together,
        /// so the loop runs the full length wherever the first difference lies.
        /// </summary>
        public static bool FixedTimeEquals(byte[] a, byte[] b)
        {
            if (a.Length != b.Length) return false;
            var difference = 0;
            for (var i = 0; i < a.Length; i++) difference |= a[i] ^ b[i];
            return difference == 0;
        }

        /// <summary>
        /// Strips '=' padding, e.g. a 16-byte salt's 24-character base64 is stored as 22
        /// characters.
        /// </summary>
        private static string B64(byte[] bytes) { return Convert.ToBase64String(bytes).TrimEnd('='); }

        private static byte[] FromB64(string text)
        {
            // Restores padding: 22 characters give (4-2)%4 = 2 '=' signs, and 24 characters give
            // 0.
            var missing = (4 - text.Length % 4) % 4;
            return Convert.FromBase64String(text + new string('=', missing));
        }
    }

    /// <summary>
    /// Names are 3 to 24 characters of ASCII letters, digits, '_' or '-'. The c &gt;= 128 test
    /// keeps char.IsLetterOrDigit from admitting non-ASCII letters.
    /// </summary>
    public static class AccountNames
    {
        public const int MinLength = 3;
        public const int MaxLength = 24;

        public static bool IsValid(string name)
        {
            if (name == null || name.Length < MinLength || name.Length > MaxLength) return false;
            foreach (var c in name)
                if (c >= 128 || (!char.IsLetterOrDigit(c) && c != '_' && c != '-')) return false;
            return true;
        }

        /// <summary>
        /// Invariant lowercasing makes "Foo_1" and "foo_1" the same key.
        /// </summary>
        public static string Key(string name) { return name.ToLowerInvariant(); }
    }

    /// <summary>
    /// Pins server public keys in a text file of "host:port base64key" lines.
    /// </summary>
    public sealed class KnownServers
    {
        private readonly string path;

        public KnownServers(string path) { this.path = path; }

        public static string DefaultPath()
        {
            return Path.Combine(RuntimePaths.ConfigurationDirectory(), "known_servers");
        }

        /// <summary>
        /// The endpoint is the lowercased host plus ":" and the port. A stored entry gives a match
        /// or Mismatch result. Otherwise the key is recorded (when remember is true) and FirstUse
        /// is returned. With remember false, FirstUse is returned without writing.
        /// </summary>
        public ServerTrust Check(string host, int port, string publicKeyBase64, bool remember = true)
        {
            var endpoint = host.ToLowerInvariant() + ":" + port;
            var entries = Read();
            string expected;
            if (entries.TryGetValue(endpoint, out expected))
                return expected == publicKeyBase64 ? ServerTrust.Trusted : ServerTrust.Mismatch;
            if (remember)
            {
                entries[endpoint] = publicKeyBase64;
                var builder = new StringBuilder();
                // Rewrites the whole file from the parsed entries, so comment lines and lines that
                // did not parse are not kept.
                foreach (var entry in entries) builder.Append(entry.Key).Append(' ').Append(entry.Value).Append('\n');
                PrivateFile.WriteAllText(path, builder.ToString());
            }
            return ServerTrust.FirstUse;
        }

        /// <summary>
        /// A missing file gives an empty map. A later line for the same endpoint replaces an
        /// earlier one. A line with more or fewer than one space-separated pair is skipped.
        /// </summary>
        private Dictionary<string, string> Read()
        {
            var entries = new Dictionary<string, string>(StringComparer.Ordinal);
            if (!File.Exists(path)) return entries;
            foreach (var line in File.ReadAllLines(path))
            {
                var fields = line.Trim().Split(' ');
                if (fields.Length == 2 && !fields[0].StartsWith("#", StringComparison.Ordinal))
                    entries[fields[0]] = fields[1];
            }
            return entries;
        }
    }

    /// <summary>
    /// JSON body the client seals into the request payload. String members default to "" rather
    /// than null.
    /// </summary>
    public sealed class LoginRequest
    {
        [JsonProperty("name")] public string Name { get; set; } = "";
        [JsonProperty("client")] public string ClientVersion { get; set; } = "";
        [JsonProperty("password")] public string Password { get; set; } = "";
        [JsonProperty("remember")] public bool Remember { get; set; }
        [JsonProperty("characterAction")] public string CharacterAction { get; set; } = "";
        [JsonProperty("characterId")] public string CharacterId { get; set; } = "";
        [JsonProperty("displayName")] public string DisplayName { get; set; } = "";
        [JsonProperty("appearance")] public CharacterAppearance Appearance { get; set; } = new CharacterAppearance();
        [JsonProperty("selectionToken")] public string SelectionToken { get; set; } = "";
    }

    /// <summary>
    /// Reply the server seals back. Reason carries one of the constants below.
    /// </summary>
    public sealed class LoginResult
    {
        public const string InvalidName = "invalid_name";
        public const string PasswordRequired = "password_required";
        public const string WrongPassword = "wrong_password";
        public const string Blocked = "blocked";
        public const string RegistrationClosed = "registration_closed";
        public const string AlreadyOnline = "already_online";
        public const string TooManyAttempts = "too_many_attempts";
        public const string Unavailable = "unavailable";
        public const string PasswordTooShort = "password_too_short";
        public const string PasswordTooLong = "password_too_long";
        public const string Malformed = "malformed";

        [JsonProperty("ok")] public bool Ok { get; set; }
        [JsonProperty("reason")] public string Reason { get; set; } = "";
        [JsonProperty("name")] public string Name { get; set; } = "";
        [JsonProperty("registered")] public bool Registered { get; set; }
        [JsonProperty("remembered")] public bool Remembered { get; set; }
        [JsonProperty("selectionRequired")] public bool SelectionRequired { get; set; }
        [JsonProperty("selectionToken")] public string SelectionToken { get; set; } = "";
        [JsonProperty("characterId")] public string CharacterId { get; set; } = "";
        [JsonProperty("displayName")] public string DisplayName { get; set; } = "";
        [JsonProperty("characterLimit")] public int CharacterLimit { get; set; }
        [JsonProperty("characters")] public CharacterSummary[] Characters { get; set; } = Array.Empty<CharacterSummary>();
        [JsonProperty("appearanceOptions")] public AppearanceOption[] AppearanceOptions { get; set; } = Array.Empty<AppearanceOption>();
    }

    /// <summary>
    /// Frames the login exchange: a plain-text hello from the server, a sealed request and a sealed
    /// result.
    /// </summary>
    public static class LoginProtocol
    {
        /// <summary>
        /// 36 bytes: a 4-byte little-endian netcode followed by the client's 32-byte public key.
        /// </summary>
        private const int HeaderSize = 4 + IdentityKey.KeySize;

        /// <summary>
        /// Three newline-separated lines: the session URI, "key=" and "challenge=", both in base64.
        /// </summary>
        public static string FormatServerHello(string sessionUri, byte[] serverPublicKey, byte[] challenge)
        {
            return sessionUri + "\nkey=" + Convert.ToBase64String(serverPublicKey) +
                "\nchallenge=" + Convert.ToBase64String(challenge);
        }

        /// <summary>
        /// The first line is the URI. Later lines may come in any order, unknown lines are ignored,
        /// and a repeated key wins. Success needs a 32-byte key and a 32-byte challenge. The out
        /// values are set even when false is returned.
        /// </summary>
        public static bool TryParseServerHello(string text, out string sessionUri, out byte[] serverPublicKey, out byte[] challenge)
        {
            sessionUri = "";
            serverPublicKey = Array.Empty<byte>();
            challenge = Array.Empty<byte>();
            if (string.IsNullOrEmpty(text)) return false;
            var lines = text.Split('\n');
            sessionUri = lines[0].Trim();
            try
            {
                for (var i = 1; i < lines.Length; i++)
                {
                    var value = lines[i].Trim();
                    if (value.StartsWith("key=", StringComparison.Ordinal))
                        serverPublicKey = Convert.FromBase64String(value.Substring(4));
                    else if (value.StartsWith("challenge=", StringComparison.Ordinal))
                        challenge = Convert.FromBase64String(value.Substring(10));
                }
            }
            catch (FormatException) { return false; }
            return serverPublicKey.Length == IdentityKey.KeySize && challenge.Length == LoginCrypto.ChallengeSize;
        }

        /// <summary>
        /// Payload is header (36) || nonce (12) || ciphertext || tag (16). The associated data is
        /// header plus challenge, so an altered netcode or client key, or a replay under another
        /// challenge, fails authentication.
        /// </summary>
        public static byte[] EncodeRequest(int netcode, IdentityKey client, byte[] serverPublicKey, byte[] challenge, LoginRequest request)
        {
            var header = new byte[HeaderSize];
            WriteInt32(header, 0, netcode);
            Buffer.BlockCopy(client.PublicKey, 0, header, 4, IdentityKey.KeySize);
            var key = LoginCrypto.DeriveKey(client.Agree(serverPublicKey), challenge,
                LoginCrypto.ClientToServer, client.PublicKey, serverPublicKey);
            var body = LoginCrypto.Seal(key, Concat(header, challenge), Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(request)));
            return Concat(header, body);
        }

        /// <summary>
        /// Reads the netcode with no key. Null or shorter than 4 bytes gives 0.
        /// </summary>
        public static int PeekNetcode(byte[] payload)
        {
            if (payload == null || payload.Length < 4) return 0;
            return ReadInt32(payload, 0);
        }

        /// <summary>
        /// Accepts 64 to 4096 bytes, where 64 = 36 header + 28 minimum sealed body. Every failure
        /// returns null. clientPublicKey is set only on success.
        /// </summary>
        public static LoginRequest DecodeRequest(IdentityKey server, byte[] challenge, byte[] payload, out byte[] clientPublicKey)
        {
            clientPublicKey = Array.Empty<byte>();
            if (payload == null || payload.Length < 64 || payload.Length > 4096) return null;
            var header = new byte[HeaderSize];
            Buffer.BlockCopy(payload, 0, header, 0, HeaderSize);
            var peer = new byte[IdentityKey.KeySize];
            // The client key is taken from bytes 4 to 35 of the header.
            Buffer.BlockCopy(payload, 4, peer, 0, IdentityKey.KeySize);
            byte[] plaintext;
            // Agree's CryptographicException for an all-zero secret is turned into null.
            try
            {
                // Same label and key order as EncodeRequest, so both ends derive one key.
                var key = LoginCrypto.DeriveKey(server.Agree(peer), challenge,
                    LoginCrypto.ClientToServer, peer, server.PublicKey);
                plaintext = LoginCrypto.Open(key, Concat(header, challenge), payload, HeaderSize);
                if (plaintext == null) return null;
            }
            catch (CryptographicException) { return null; }
            try
            {
                var request = JsonConvert.DeserializeObject<LoginRequest>(Encoding.UTF8.GetString(plaintext));
                if (request == null) return null;
                clientPublicKey = peer;
                return request;
            }
            catch (JsonException) { return null; }
        }

        /// <summary>
        /// Uses the s2c label, so its key differs from the request key. The associated data is the
        /// challenge alone, without a header.
        /// </summary>
        public static byte[] EncodeResult(IdentityKey server, byte[] clientPublicKey, byte[] challenge, LoginResult result)
        {
            var key = LoginCrypto.DeriveKey(server.Agree(clientPublicKey), challenge,
                LoginCrypto.ServerToClient, clientPublicKey, server.PublicKey);
            return LoginCrypto.Seal(key, challenge, Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(result)));
        }

        /// <summary>
        /// Returns null on authentication failure or bad JSON. Exceptions from Agree are not caught
        /// here.
        /// </summary>
        public static LoginResult DecodeResult(IdentityKey client, byte[] serverPublicKey, byte[] challenge, byte[] payload)
        {
            var key = LoginCrypto.DeriveKey(client.Agree(serverPublicKey), challenge,
                LoginCrypto.ServerToClient, client.PublicKey, serverPublicKey);
            var plaintext = LoginCrypto.Open(key, challenge, payload);
            if (plaintext == null) return null;
            try { return JsonConvert.DeserializeObject<LoginResult>(Encoding.UTF8.GetString(plaintext)); }
            catch (JsonException) { return null; }
        }

        private static byte[] Concat(byte[] a, byte[] b)
        {
            var result = new byte[a.Length + b.Length];
            Buffer.BlockCopy(a, 0, result, 0, a.Length);
            Buffer.BlockCopy(b, 0, result, a.Length, b.Length);
            return result;
        }
        private static void WriteInt32(byte[] buffer, int offset, int value)
        {
            // Little-endian: 0x01020304 is written as 04 03 02 01.
            buffer[offset] = (byte)value; buffer[offset + 1] = (byte)(value >> 8);
            buffer[offset + 2] = (byte)(value >> 16); buffer[offset + 3] = (byte)(value >> 24);
        }
        private static int ReadInt32(byte[] buffer, int offset)
        {
            // Inverse of WriteInt32. The top byte shifted by 24 restores the sign of negative
            // values.
            return buffer[offset] | (buffer[offset + 1] << 8) | (buffer[offset + 2] << 16) | (buffer[offset + 3] << 24);
        }
    }

    /// <summary>
    /// Throttles map labels and overlay refreshes using caller-supplied time values.
    /// </summary>
    public sealed class MapInteractionBudget
    {
        public const int MaximumLabels = 64;
        public const float OverlayInterval = 0.25f;
        public const float RotationSettleSeconds = 0.15f;
        /// <summary>
        /// Negative infinity keeps labels visible before any rotation has happened.
        /// </summary>
        private float lastMotion = float.NegativeInfinity;
        private float nextOverlay;

        public bool LabelsVisible(float now, bool rotating)
        {
            // Rotation at 10.0 hides labels until now reaches 10.15.
            if (rotating) lastMotion = now;
            return !rotating && now - lastMotion >= RotationSettleSeconds;
        }

        public bool RefreshOverlay(float now, bool visible, bool invalidated)
        {
            // At most one refresh per 0.25 s. After a refresh at 3.0, a request at 3.1 is refused
            // and not queued. nextOverlay starts at 0.
            if (!visible || !invalidated || now < nextOverlay) return false;
            nextOverlay = now + OverlayInterval;
            return true;
        }

        public static int ProjectionSize(float displayedSize)
        {
            // Rounds up to a multiple of 64 and clamps to 128..768: 300 gives 5×64 = 320, 50 gives
            // 64 then 128, and 1000 gives 1024 then 768.
            return Math.Max(128, Math.Min(768, (int)Math.Ceiling(displayedSize / 64f) * 64));
        }

        public static void NormalizePan(ref float east, ref float north)
        {
            var magnitude = (float)Math.Sqrt(east * east + north * north);
            // Only vectors longer than 1 are scaled down, e.g. (1,1) becomes about (0.707,0.707).
            // Shorter input is left as is.
            if (magnitude <= 1f) return;
            east /= magnitude;
            north /= magnitude;
        }

        public static bool VerifyStationary(bool mapOpen, bool manualBlocked, bool autorun, float elapsedSeconds,
            bool freshServerState, float predictedDistance, float authoritativeDistance, bool requirePan,
            float centerDistance)
        {
            // Every condition must hold. Negative distances fail, and centerDistance matters only
            // when requirePan is true.
            return mapOpen && manualBlocked && !autorun && elapsedSeconds >= 1f && freshServerState &&
                predictedDistance >= 0f && predictedDistance <= 0.5f &&
                authoritativeDistance >= 0f && authoritativeDistance <= 0.5f &&
                (!requirePan || centerDistance >= 1f);
        }
    }

    public static class MapViewLimits
    {
        public const float MinimumRadius = 200f;
        public const float DefaultRadius = 1500f;

        /// <summary>
        /// One tenth of the world radius, capped at 10000: 50000 gives 5000 and 200000 gives 10000.
        /// NaN, infinite or non-positive radii throw.
        /// </summary>
        public static float MaximumRadius(double worldRadius)
        {
            if (double.IsNaN(worldRadius) || double.IsInfinity(worldRadius) || worldRadius <= 0.0)
                throw new ArgumentOutOfRangeException("worldRadius");
            return (float)Math.Min(10000.0, worldRadius * 0.1);
        }

        public static float Clamp(float requested, double worldRadius)
        {
            var maximum = MaximumRadius(worldRadius);
            // Lowering the minimum to the maximum keeps the range from inverting on small worlds.
            // Radius 1000 gives max 100 and min 100, so every request yields 100.
            var minimum = Math.Min(MinimumRadius, maximum);
            // A non-finite request becomes 1500, which is then clamped like any other value.
            if (float.IsNaN(requested) || float.IsInfinity(requested)) requested = DefaultRadius;
            return Math.Max(minimum, Math.Min(maximum, requested));
        }
    }

    public static class MovementTuning
    {
        public const string Permission = "cmd.movement";
        public const string PreviewDocument = "movement.preview";

        /// <summary>
        /// Inclusive ranges. A NaN argument fails every comparison, so the result is false.
        /// </summary>
        public static bool Valid(float speed, float jump, float rotation)
        {
            return speed >= 0.1f && speed <= 50f && jump >= 0f && jump <= 50f &&
                rotation >= 0.1f && rotation <= 100f;
        }

        /// <summary>
        /// Checks ranges and requires SettingsSync.Hash of the document to equal expectedHash,
        /// otherwise it throws "movement_settings_changed". It also requires Controller, Motor and
        /// Planet objects. It then sets three controller fields, hands the controller and motion to
        /// MotionTuning.Materialize, and returns SettingsSync.Canonicalize of the result.
        /// </summary>
        public static string Apply(string authoritativeJson, string expectedHash, float speed, float jump, float rotation,
            IReadOnlyDictionary<string, float> motion = null)
        {
            if (!Valid(speed, jump, rotation)) throw new ArgumentOutOfRangeException("speed", "speed 0.1..50, jump 0..50, rotation 0.1..100");
            if (SettingsSync.Hash(authoritativeJson, 16384) != expectedHash)
                throw new InvalidOperationException("movement_settings_changed");
            var root = Newtonsoft.Json.Linq.JObject.Parse(authoritativeJson);
            var controller = root["Controller"] as Newtonsoft.Json.Linq.JObject;
            if (controller == null || !(root["Motor"] is Newtonsoft.Json.Linq.JObject) || !(root["Planet"] is Newtonsoft.Json.Linq.JObject))
                throw new FormatException("Invalid authoritative movement document.");
            controller["MaxStableMoveSpeed"] = speed;
            controller["JumpUpSpeed"] = jump;
            controller["OrientationSharpness"] = rotation;
            MotionTuning.Materialize(controller, motion);
            return SettingsSync.Canonicalize(root.ToString(), 16384);
        }
    }

    public static class ModerationToggle
    {
        /// <summary>
        /// args[0] is not inspected. One argument toggles current, and a second "on" or "off" (any
        /// case) sets it. Other input returns false and leaves enabled equal to current.
        /// </summary>
        public static bool TryParse(string[] args, bool current, out bool enabled)
        {
            enabled = current;
            if (args == null || args.Length < 1 || args.Length > 2) return false;
            if (args.Length == 1) { enabled = !current; return true; }
            if (args[1].Equals("on", StringComparison.OrdinalIgnoreCase)) { enabled = true; return true; }
            if (args[1].Equals("off", StringComparison.OrdinalIgnoreCase)) { enabled = false; return true; }
            return false;
        }
    }
}
