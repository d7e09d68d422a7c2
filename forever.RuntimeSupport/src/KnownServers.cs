/*
 * Records the public key first seen for each host and port in a text file, and reports each later
 * sighting as trusted, mismatched or new. Every call to Check reads the whole file again. When the
 * key is unknown and remember is set, the whole file is rewritten through PrivateFile with the new
 * entry added.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace forever.RuntimeSupport;

/// <summary>Trust-on-first-use store of server public keys, keyed by host and port.</summary>
public sealed class KnownServers
{
    private readonly string path;

    public KnownServers(string path) { this.path = path; }

    public static string DefaultPath()
    {
        return Path.Combine(RuntimePaths.ConfigurationDirectory(), "known_servers");
    }

    public ServerTrust Check(string host, int port, string publicKeyBase64, bool remember = true)
    {
        // The host is lowercased and the port is appended as given, so "Example.com" and 443
        // become "example.com:443". A stored key that differs from the offered one returns
        // Mismatch and leaves the file unchanged.
        string key = host.ToLowerInvariant() + ":" + port;
        var trusted = Read();
        if (trusted.TryGetValue(key, out string existing))
            return existing == publicKeyBase64 ? ServerTrust.Trusted : ServerTrust.Mismatch;
        if (remember)
        {
            trusted[key] = publicKeyBase64;
            var text = new StringBuilder();
            // Only the entries Read parsed are written back, so comment lines and malformed lines
            // are dropped on the first rewrite.
            foreach (var pair in trusted) text.Append(pair.Key).Append(' ').Append(pair.Value).Append('\n');
            PrivateFile.WriteAllText(path, text.ToString(), overwrite: true);
        }
        return ServerTrust.FirstUse;
    }

    private Dictionary<string, string> Read()
    {
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        if (!File.Exists(path)) return result;
        foreach (var line in File.ReadAllLines(path))
        {
            // Lines that don't split into exactly two space-separated fields are skipped, and a
            // later line with the same key overwrites an earlier one.
            var parts = line.Trim().Split(' ');
            if (parts.Length == 2 && !parts[0].StartsWith("#", StringComparison.Ordinal))
                result[parts[0]] = parts[1];
        }
        return result;
    }
}
