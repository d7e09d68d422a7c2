/*
 * Tests the release and login trust chain: bundle and release index parsing with strict path
 * rules, Ed25519 release signatures checked against trusted keys, identity keys with key agreement
 * and storage on disk, the sealed login handshake, Argon2id password hashes, and
 * trust-on-first-use server keys. Tests that write files use a temporary folder unique to each
 * test instance, which Dispose deletes.
 */
using System.Text;
using forever.RuntimeSupport;
using Xunit;

namespace forever.Tests.Library;

public class ReleaseAndLoginTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so every test gets its own random folder;
    /// Dispose removes it recursively only if something created it.
    /// </summary>
    readonly string folder = Path.Combine(Path.GetTempPath(), "login-" + Guid.NewGuid().ToString("N"));
    public void Dispose() { if (Directory.Exists(folder)) Directory.Delete(folder, true); }

    /// <summary>
    /// Builds one file entry with hash fields of 32 and 64 characters; only the name varies.
    /// </summary>
    static string File64(string name) => "{\"File\":\"" + name + "\",\"Size\":1,\"Crc\":0,\"Hash\":\"" + new string('a', 32) + "\",\"Sha256\":\"" + new string('b', 64) + "\"}";
    /// <summary>
    /// Builds a bundle index whose release defaults to 64 characters; extra text is spliced in
    /// before the closing brace of the top-level object.
    /// </summary>
    static string Bundles(string platform = "OSX", string release = null!, string extra = "") =>
        "{\"FormatVersion\":1,\"Platform\":\"" + platform + "\",\"UnityVersion\":\"6000\",\"Release\":\"" + (release ?? new string('c', 64)) + "\",\"Root\":" + File64("root") + ",\"Bundles\":{\"trees\":" + File64("trees/a") + "}" + extra + "}";

    [Fact]
    public void BundleIndexParsesAndRefusesUnsafePathsAndDuplicates()
    {
        // A published index needs a 64-character release, while published: false accepts a short
        // one. An Android platform, a file path of ROOT and preview hashes outside an
        // asset_previews bundle are refused, and unknown members fail parsing.
        var index = BundleIndex.Parse(Bundles());
        Assert.Equal("trees/a", index.Bundles["trees"].File);
        Assert.Equal("x", BundleIndex.Parse(Bundles(release: "x"), published: false).Release);
        Assert.Throws<InvalidDataException>(() => BundleIndex.Parse(Bundles(release: "x")));
        Assert.Throws<InvalidDataException>(() => BundleIndex.Parse(Bundles("Android")));
        Assert.Throws<InvalidDataException>(() => BundleIndex.Parse(Bundles().Replace("trees/a", "ROOT")));
        var preview = AssetPreviewMetadata.PathFor(Guid.NewGuid());
        Assert.Throws<InvalidDataException>(() => BundleIndex.Parse(Bundles(extra: ",\"previewOutputSha256\":{\"" + preview + "\":\"" + new string('d', 64) + "\"}")));
        Assert.Single(BundleIndex.Parse(Bundles(extra: ",\"previewOutputSha256\":{\"" + preview + "\":\"" + new string('d', 64) + "\"}").Replace("\"trees\":", "\"asset_previews\":")).PreviewOutputSha256);
        Assert.ThrowsAny<Exception>(() => BundleIndex.Parse(Bundles(extra: ",\"Unknown\":1")));
        Assert.Equal("a/b-c_d.e", BundleIndex.SafeRelativePath("a/b-c_d.e"));
        // Only plain forward-slash segments pass. Leading slashes, backslashes, colons, empty, dot
        // or parent segments, hidden names, percent or query characters and the empty string all
        // throw.
        foreach (var bad in new[] { "/a", "a\\b", "c:x", "a//b", "a/", "a/../b", ".hidden", "a%20", "a?b", "" })
            Assert.Throws<InvalidDataException>(() => BundleIndex.SafeRelativePath(bad));
    }

    [Fact]
    public void ReleaseIndexEvaluatesVersionsAndNetcode()
    {
        // The Sha256 field is 64 hex digits, and Launchers set to null parses as an empty
        // collection.
        const string release = "{\"Version\":\"1.10\",\"Archive\":\"c/game.zip\",\"Sha256\":\"" + "ffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffff" + "\",\"Size\":5,\"Executable\":\"bin/game\"}";
        var json = "{\"FormatVersion\":1,\"Updated\":\"today\",\"Netcode\":4,\"Clients\":{\"Linux64\":" + release + "},\"Launchers\":null}";
        var index = ClientReleaseIndex.Parse(json);
        Assert.Empty(index.Launchers);
        // Versions compare numerically, so 1.9 is older than 1.10 and the update is optional,
        // while 1.10.0 equals 1.10. A platform without an entry is up to date with found null, and
        // a netcode of 3 against the index's 4 makes the update required whatever the version.
        Assert.Equal(ClientUpdateState.Optional, index.Evaluate("Linux64", 4, "1.9", out var found));
        Assert.Equal("c/game.zip", found.Archive);
        Assert.Equal(ClientUpdateState.UpToDate, index.Evaluate("Linux64", 4, "1.10.0", out _));
        Assert.Equal(ClientUpdateState.UpToDate, index.Evaluate("Win64", 4, "0", out found));
        Assert.Null(found);
        Assert.Equal(ClientUpdateState.Required, index.Evaluate("Win64", 3, "9", out _));
        // ToJson output parses back with the same netcode.
        Assert.Equal(4, ClientReleaseIndex.Parse(index.ToJson()).Netcode);
        // Five parts, a v prefix and an empty part are refused.
        Assert.True(ClientReleaseIndex.IsVersion("1.4.10") && !ClientReleaseIndex.IsVersion("v1") && !ClientReleaseIndex.IsVersion("1.2.3.4.5") && !ClientReleaseIndex.IsVersion("1..2"));
        Assert.True(ClientReleaseIndex.CompareVersions("1.10", "1.9") > 0);
        Assert.Equal(0, ClientReleaseIndex.CompareVersions("1.2", "1.2.0"));
        // Parsing refuses netcode 0, a parent-directory executable, a dashed platform key, an
        // absolute archive path and a JSON null document.
        Assert.Throws<InvalidDataException>(() => ClientReleaseIndex.Parse(json.Replace("\"Netcode\":4", "\"Netcode\":0")));
        Assert.Throws<InvalidDataException>(() => ClientReleaseIndex.Parse(json.Replace("bin/game", "../game")));
        Assert.Throws<InvalidDataException>(() => ClientReleaseIndex.Parse(json.Replace("Linux64", "Linux-64")));
        Assert.Throws<InvalidDataException>(() => ClientReleaseIndex.Parse(json.Replace("c/game.zip", "/game.zip")));
        Assert.Throws<InvalidDataException>(() => ClientReleaseIndex.Parse("null"));
    }

    [Fact]
    public void ReleaseSignaturesVerifyOnlyUnderTrustedKeysAndExactBytes()
    {
        // Key ids are 16 hex characters. Verify tries each listed key and skips entries that are
        // not keys. The overload without a list rejects this freshly generated key as untrusted
        // and names its key id in the error.
        ReleaseSignature.GenerateKey(out var privateKey, out var publicKey);
        Assert.Equal(publicKey, ReleaseSignature.PublicKeyOf(privateKey));
        Assert.Matches("^[0-9a-f]{16}$", ReleaseSignature.KeyId(publicKey));
        var document = Encoding.UTF8.GetBytes("{\"Netcode\":1}");
        var signature = ReleaseSignature.Sign(document, privateKey);
        Assert.True(ReleaseSignature.Verify(document, signature, ["not a key", publicKey], out var error));
        Assert.False(ReleaseSignature.Verify(document, signature, out error));
        Assert.Equal("signed by an untrusted key (" + ReleaseSignature.KeyId(publicKey) + ")", error);
        // Each failure gives its own message: changed document bytes, a renamed algorithm,
        // unparseable signature text and a blank signature.
        Assert.False(ReleaseSignature.Verify(Encoding.UTF8.GetBytes("{\"Netcode\":2}"), signature, [publicKey], out error));
        Assert.Equal("signature does not match the document", error);
        Assert.False(ReleaseSignature.Verify(document, signature.Replace("Ed25519", "RSA"), [publicKey], out error));
        Assert.Equal("unsupported signature algorithm", error);
        Assert.False(ReleaseSignature.Verify(document, "{", [publicKey], out error));
        Assert.Equal("invalid signature file", error);
        Assert.False(ReleaseSignature.Verify(document, " ", [publicKey], out error));
        Assert.Equal("signature missing", error);
        // IsKey accepts the first shipped trust key and refuses a 31-byte value.
        Assert.True(ReleaseSignature.IsKey(ReleaseTrust.PublicKeys[0]));
        Assert.False(ReleaseSignature.IsKey(Convert.ToBase64String(new byte[31])));
    }

    [Fact]
    public void IdentityKeysAgreePersistAndRefuseDamage()
    {
        // Both sides derive the same shared secret. Agree throws CryptographicException for the
        // zeroed 32-byte peer key used here, and a request whose 32 bytes after the netcode are
        // cleared decodes to null.
        IdentityKey server = IdentityKey.Generate(), client = IdentityKey.Generate();
        Assert.Equal(server.Agree(client.PublicKey), client.Agree(server.PublicKey));
        Assert.Matches("^[0-9a-f]{16}$", IdentityKey.KeyIdOf(server.PublicKey));
        Assert.Throws<System.Security.Cryptography.CryptographicException>(() => server.Agree(new byte[32]));
        var zeroKeyRequest = LoginProtocol.EncodeRequest(1, client, server.PublicKey, new byte[32], new LoginRequest { Name = "alice" });
        Array.Clear(zeroKeyRequest, 4, 32);
        Assert.Null(LoginProtocol.DecodeRequest(server, new byte[32], zeroKeyRequest, out _));
        // A 31-byte private key throws ArgumentException.
        Assert.Throws<ArgumentException>(() => IdentityKey.FromPrivateKey(new byte[31]));
        var path = Path.Combine(folder, "keys", "client-identity.key");
        // LoadOrCreate creates the keys folder and file on the first call and returns the same key
        // afterwards. The file holds the base64 private key, which FromPrivateKey restores, and
        // unreadable contents throw instead of being replaced.
        var created = IdentityKey.LoadOrCreate(path);
        Assert.Equal(created.PublicKey, IdentityKey.LoadOrCreate(path).PublicKey);
        var raw = Convert.FromBase64String(File.ReadAllText(path).Trim());
        Assert.Equal(created.KeyId, IdentityKey.FromPrivateKey(raw).KeyId);
        File.WriteAllText(path, "not base64!");
        Assert.Throws<InvalidDataException>(() => IdentityKey.LoadOrCreate(path));
        // PrivateFile overwrites by default and throws IOException when overwrite is false and the
        // file exists; no extra files are left in the folder afterwards.
        PrivateFile.WriteAllText(path, "second");
        Assert.Equal("second", File.ReadAllText(path));
        Assert.Throws<IOException>(() => PrivateFile.WriteAllText(path, "third", overwrite: false));
        Assert.Single(Directory.GetFiles(Path.GetDirectoryName(path)!));
    }

    [Fact]
    public void LoginHandshakeSealsRequestAndResultForTheChallenge()
    {
        IdentityKey server = IdentityKey.Generate(), client = IdentityKey.Generate();
        // The hello is a session line followed by key=value lines, and extra lines are ignored. A
        // key or challenge that is too short, or bad base64, fails parsing.
        var challenge = LoginCrypto.NewChallenge();
        Assert.True(LoginProtocol.TryParseServerHello(LoginProtocol.FormatServerHello("udp://host:1", server.PublicKey, challenge) + "\nextra=1", out var session, out var key, out var parsed));
        Assert.Equal("udp://host:1", session);
        Assert.Equal(server.PublicKey, key);
        Assert.Equal(challenge, parsed);
        Assert.False(LoginProtocol.TryParseServerHello("udp://host:1\nkey=AAAA\nchallenge=AAAA", out _, out _, out _));
        Assert.False(LoginProtocol.TryParseServerHello("udp://host:1\nkey=!!", out _, out _, out _));

        // The request begins with the netcode in little-endian order, which PeekNetcode reads
        // without opening it; fewer than four bytes give 0. A different challenge decodes to null
        // with an empty client key, and flipping one netcode bit also fails.
        var request = LoginProtocol.EncodeRequest(0x01020304, client, server.PublicKey, challenge, new LoginRequest { Name = "alice", Password = "pw", Appearance = new CharacterAppearance { Hair = "x" } });
        Assert.Equal(new byte[] { 4, 3, 2, 1 }, request.Take(4));
        Assert.Equal(0x01020304, LoginProtocol.PeekNetcode(request));
        Assert.Equal(0, LoginProtocol.PeekNetcode([1, 2]));
        var decoded = LoginProtocol.DecodeRequest(server, challenge, request, out var clientKey);
        Assert.Equal(("alice", "x"), (decoded.Name, decoded.Appearance.Hair));
        Assert.Equal(client.PublicKey, clientKey);
        Assert.Null(LoginProtocol.DecodeRequest(server, LoginCrypto.NewChallenge(), request, out clientKey));
        Assert.Empty(clientKey);
        request[0] ^= 1;
        Assert.Null(LoginProtocol.DecodeRequest(server, challenge, request, out _));

        // A result is sealed for the client's public key and the challenge, so a different client
        // identity cannot open it.
        var result = LoginProtocol.EncodeResult(server, client.PublicKey, challenge, new LoginResult { Ok = true, Name = "alice", Characters = [new CharacterSummary { DisplayName = "Al" }] });
        Assert.Equal("Al", LoginProtocol.DecodeResult(client, server.PublicKey, challenge, result).Characters[0].DisplayName);
        Assert.Null(LoginProtocol.DecodeResult(IdentityKey.Generate(), server.PublicKey, challenge, result));

        // Seal adds 28 bytes, so 100 becomes 128. Open returns null for a different second
        // argument or for input shorter than 28 bytes.
        var sealedBytes = LoginCrypto.Seal(new byte[32], [1], new byte[100]);
        Assert.Equal(128, sealedBytes.Length);
        Assert.Equal(new byte[100], LoginCrypto.Open(new byte[32], [1], sealedBytes));
        Assert.Null(LoginCrypto.Open(new byte[32], [2], sealedBytes));
        Assert.Null(LoginCrypto.Open(new byte[32], [1], new byte[27]));
        // Direction labels separate the keys, so client-to-server and server-to-client keys differ
        // for the same inputs.
        Assert.NotEqual(LoginCrypto.DeriveKey(new byte[32], challenge, LoginCrypto.ClientToServer, client.PublicKey, server.PublicKey),
            LoginCrypto.DeriveKey(new byte[32], challenge, LoginCrypto.ServerToClient, client.PublicKey, server.PublicKey));
    }

    [Fact]
    public void PasswordsHashVerifyAndNamesValidate()
    {
        // Default hashes use the Argon2id encoded form with 19456 KiB of memory, two passes and
        // one lane. Verify reads the parameters from the string, so a changed memory value,
        // another variant, a non-numeric pass count or an empty hash all fail.
        var hash = PasswordHasher.Hash("correct horse");
        Assert.StartsWith("$argon2id$v=19$m=19456,t=2,p=1$", hash);
        Assert.True(PasswordHasher.Verify("correct horse", hash));
        Assert.False(PasswordHasher.Verify("wrong horse", hash));
        var small = PasswordHasher.Hash("pw", new byte[16], 64, 1, 1);
        Assert.True(PasswordHasher.Verify("pw", small));
        Assert.False(PasswordHasher.Verify("pw", small.Replace("m=64", "m=4")));
        Assert.False(PasswordHasher.Verify("pw", small.Replace("argon2id", "argon2i")));
        Assert.False(PasswordHasher.Verify("pw", small.Replace("t=1", "t=x")));
        Assert.False(PasswordHasher.Verify("pw", ""));
        // Passwords need 8 to 128 characters, and a valid one returns null. FixedTimeEquals
        // returns false when lengths differ.
        Assert.Equal("password_too_short", PasswordHasher.ValidatePassword("1234567"));
        Assert.Equal("password_too_long", PasswordHasher.ValidatePassword(new string('x', 129)));
        Assert.Null(PasswordHasher.ValidatePassword("12345678"));
        Assert.True(PasswordHasher.FixedTimeEquals([1, 2], [1, 2]));
        Assert.False(PasswordHasher.FixedTimeEquals([1, 2], [1, 2, 3]));
        // Names allow ASCII letters, digits, underscore and dash, and two characters are too
        // short; Key lowercases the name.
        Assert.True(AccountNames.IsValid("Al_x-1"));
        Assert.False(AccountNames.IsValid("al"));
        Assert.False(AccountNames.IsValid("al ice"));
        Assert.False(AccountNames.IsValid("ällo"));
        Assert.Equal("alice", AccountNames.Key("ALice"));
    }

    [Fact]
    public void KnownServersTrustOnFirstUseAndReportMismatch()
    {
        // Hosts match case-insensitively and the port is part of each entry. remember: false
        // checks without storing. Once a key is stored, a different key is a mismatch, including
        // through a new instance on the same file, so entries persist on disk.
        var servers = new KnownServers(Path.Combine(folder, "known_servers"));
        Assert.Equal(ServerTrust.FirstUse, servers.Check("Game.Example", 7777, "keyA", remember: false));
        Assert.Equal(ServerTrust.FirstUse, servers.Check("Game.Example", 7777, "keyA"));
        Assert.Equal(ServerTrust.Trusted, servers.Check("game.example", 7777, "keyA"));
        Assert.Equal(ServerTrust.Mismatch, servers.Check("game.example", 7777, "keyB"));
        Assert.Equal(ServerTrust.FirstUse, servers.Check("game.example", 7778, "keyB"));
        Assert.Equal(ServerTrust.Mismatch, new KnownServers(Path.Combine(folder, "known_servers")).Check("GAME.example", 7777, "keyB"));
        Assert.EndsWith(Path.Combine("forever", "known_servers"), KnownServers.DefaultPath());
    }
}
