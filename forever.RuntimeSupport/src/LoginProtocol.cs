/*
 * Builds and reads the login handshake messages: a text server hello carrying a session URI, a
 * 32-byte public key and a 32-byte challenge, then a sealed client request and a sealed server
 * result. Each sealed message uses a key from LoginCrypto.DeriveKey over one side's Agree output
 * with the other's public key, the challenge, a direction label and both public keys, client
 * first. Both sides must use the same challenge and keys, or Open yields null and the decoders
 * return null.
 */
using System;
using Newtonsoft.Json;
using System.Text;

namespace forever.RuntimeSupport;

public static class LoginProtocol
{
    /// <summary>
    /// Request header layout: bytes 0-3 hold the netcode little-endian and bytes 4-35 the client's
    /// 32-byte public key. The sealed body follows at offset 36.
    /// </summary>
    private const int HeaderSize = 36;

    /// <summary>
    /// The session URI must not contain a newline, because TryParseServerHello takes the whole
    /// first line as the URI.
    /// </summary>
    public static string FormatServerHello(string sessionUri, byte[] serverPublicKey, byte[] challenge)
        => sessionUri + "\nkey=" + Convert.ToBase64String(serverPublicKey) + "\nchallenge=" + Convert.ToBase64String(challenge);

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
            // Lines after the first may come in any order. Unrecognised lines are skipped, and a
            // repeated key= or challenge= line replaces the earlier value.
            for (var index = 1; index < lines.Length; index++)
            {
                var line = lines[index].Trim();
                if (line.StartsWith("key=", StringComparison.Ordinal)) serverPublicKey = Convert.FromBase64String(line.Substring(4));
                else if (line.StartsWith("challenge=", StringComparison.Ordinal)) challenge = Convert.FromBase64String(line.Substring(10));
            }
        }
        catch (FormatException) { return false; }
        // A missing field stays an empty array, so a hello lacking either value, or with one of
        // another length, returns false even though sessionUri is already set.
        return serverPublicKey.Length == 32 && challenge.Length == 32;
    }

    public static byte[] EncodeRequest(int netcode, IdentityKey client, byte[] serverPublicKey, byte[] challenge, LoginRequest request)
    {
        var header = new byte[HeaderSize];
        WriteInt32(header, 0, netcode);
        System.Buffer.BlockCopy(client.PublicKey, 0, header, 4, 32);
        var transportKey = LoginCrypto.DeriveKey(client.Agree(serverPublicKey), challenge,
            "forever-login-c2s-v1", client.PublicKey, serverPublicKey);
        // Header plus challenge go to Seal as its second argument, and DecodeRequest passes the
        // same bytes to Open, so an altered netcode or client key makes Open fail.
        var body = LoginCrypto.Seal(transportKey, Concat(header, challenge),
            Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(request)));
        return Concat(header, body);
    }

    /// <summary>
    /// Reads the netcode without opening the payload. A null payload or one shorter than 4 bytes
    /// yields 0.
    /// </summary>
    public static int PeekNetcode(byte[] payload)
        => payload == null || payload.Length < 4 ? 0 : ReadInt32(payload, 0);

    /// <summary>
    /// Returns null for a malformed or tampered request. That is not an error
    /// report, because the peer it would go to is unauthenticated.
    /// </summary>
    public static LoginRequest DecodeRequest(IdentityKey server, byte[] challenge, byte[] payload, out byte[] clientPublicKey)
    {
        clientPublicKey = Array.Empty<byte>();
        // The 64-byte floor also keeps both header copies below in range.
        if (payload == null || payload.Length < 64 || payload.Length > 4096) return null;
        var header = new byte[HeaderSize];
        System.Buffer.BlockCopy(payload, 0, header, 0, HeaderSize);
        var client = new byte[32];
        System.Buffer.BlockCopy(payload, 4, client, 0, 32);
        try
        {
            var transportKey = LoginCrypto.DeriveKey(server.Agree(client), challenge,
                "forever-login-c2s-v1", client, server.PublicKey);
            var plain = LoginCrypto.Open(transportKey, Concat(header, challenge), payload, HeaderSize);
            if (plain == null) return null;
            var request = JsonConvert.DeserializeObject<LoginRequest>(Encoding.UTF8.GetString(plain));
            if (request == null) return null;
            // Set only after the body opens and parses, so a failed decode leaves it empty.
            clientPublicKey = client;
            return request;
        }
        catch (System.Security.Cryptography.CryptographicException) { return null; }
        catch (JsonException) { return null; }
    }

    public static byte[] EncodeResult(IdentityKey server, byte[] clientPublicKey, byte[] challenge, LoginResult result)
    {
        // The s2c label gives a different key from the request's for the same pair and challenge.
        // Only the challenge is bound here, since there is no header.
        var transportKey = LoginCrypto.DeriveKey(server.Agree(clientPublicKey), challenge,
            "forever-login-s2c-v1", clientPublicKey, server.PublicKey);
        return LoginCrypto.Seal(transportKey, challenge, Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(result)));
    }

    public static LoginResult DecodeResult(IdentityKey client, byte[] serverPublicKey, byte[] challenge, byte[] payload)
    {
        var transportKey = LoginCrypto.DeriveKey(client.Agree(serverPublicKey), challenge,
            "forever-login-s2c-v1", client.PublicKey, serverPublicKey);
        var plain = LoginCrypto.Open(transportKey, challenge, payload, 0);
        if (plain == null) return null;
        try { return JsonConvert.DeserializeObject<LoginResult>(Encoding.UTF8.GetString(plain)); }
        catch (JsonException) { return null; }
    }

    private static byte[] Concat(byte[] a, byte[] b)
    {
        var buffer = new byte[a.Length + b.Length];
        System.Buffer.BlockCopy(a, 0, buffer, 0, a.Length);
        System.Buffer.BlockCopy(b, 0, buffer, a.Length, b.Length);
        return buffer;
    }

    /// <summary>
    /// Little-endian: 0x01020304 is written as 04 03 02 01, and ReadInt32 reverses it.
    /// </summary>
    private static void WriteInt32(byte[] buffer, int offset, int value)
    {
        buffer[offset] = (byte)value;
        buffer[offset + 1] = (byte)(value >> 8);
        buffer[offset + 2] = (byte)(value >> 16);
        buffer[offset + 3] = (byte)(value >> 24);
    }

    private static int ReadInt32(byte[] buffer, int offset)
        => buffer[offset] | (buffer[offset + 1] << 8) | (buffer[offset + 2] << 16) | (buffer[offset + 3] << 24);
}
